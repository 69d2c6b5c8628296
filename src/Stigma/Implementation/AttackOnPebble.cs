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

        protected override string UpgradeId => "Stigma_AttackOnPebble";

        protected override int DurationInDays => (int)Data.Params[0];

        private float ScaleMultiplier => Data.Params[1];

        protected override void OnCmdApply()
        {
            _lastingEffects = new LastingEffects.LastingEffect[PlayerManager.Players.Count];
            var index = 0;

            foreach (var player in PlayerManager.Players)
            {
                var playerObjectController = player.Player;

                // Infinite duration; the effect only ends when this stigma removes it.
                var effect = new LastingEffects.GiantEffect(playerObjectController, float.PositiveInfinity, ScaleMultiplier);

                playerObjectController.LastingEffectHolder.Add(effect);
                _lastingEffects[index] = effect;
                ++index;
            }
        }

        protected override void OnCmdRemove()
        {
            var index = 0;

            foreach (var player in PlayerManager.Players)
            {
                var playerObjectController = player.Player;

                // Players who joined after applying have no stored effect and are skipped.
                if (index < _lastingEffects.Length)
                {
                    playerObjectController.LastingEffectHolder.Remove(_lastingEffects[index]);
                }

                ++index;
            }
        }
    }
}
