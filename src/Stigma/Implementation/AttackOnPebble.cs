using System;
using System.Collections.Generic;

namespace Stigma.Implementation
{
    public class AttackOnPebble : DayFloorStigma
    {
        /// <summary>
        /// Kept by player order at apply time so removal can take back each player's own effect.
        /// </summary>
        private LastingEffects.LastingEffect[] _lastingEffects = Array.Empty<LastingEffects.LastingEffect>();

        /// <summary>
        /// The player each stored effect was applied to, at the same index as in _lastingEffects.
        /// </summary>
        private object[] _effectOwners = Array.Empty<object>();

        protected override string UpgradeId => "Stigma_AttackOnPebble";

        protected override int DurationInDays => (int)Data.Params[0];

        private float ScaleMultiplier => Data.Params[1];

        protected override void OnCmdApply()
        {
            _lastingEffects = new LastingEffects.LastingEffect[PlayerManager.Players.Count];
            _effectOwners = new object[PlayerManager.Players.Count];
            var index = 0;

            foreach (var player in PlayerManager.Players)
            {
                var playerObjectController = player.Player;

                // Infinite duration; the effect only ends when this stigma removes it.
                var effect = new LastingEffects.GiantEffect(playerObjectController, float.PositiveInfinity, ScaleMultiplier);

                playerObjectController.LastingEffectHolder.Add(effect);
                _lastingEffects[index] = effect;
                _effectOwners[index] = playerObjectController;
                ++index;
            }
        }

        protected override void OnCmdRemove()
        {
            foreach (var player in PlayerManager.Players)
            {
                var playerObjectController = player.Player;

                var index = Array.IndexOf(_effectOwners, playerObjectController);

                // Players who joined after applying have no stored effect and are skipped.
                if (index >= 0)
                {
                    playerObjectController.LastingEffectHolder.Remove(_lastingEffects[index]);
                }
            }
        }
    }
}
