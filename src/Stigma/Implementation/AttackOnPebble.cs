/*
 * Makes every current player a giant for a number of days read from the first data parameter.
 * Apply gives each player a GiantEffect with no time limit, scaled by the second parameter, and
 * records it by effect holder. Remove looks up each current player's holder and takes back only
 * the effect recorded for it.
 */
using System.Collections.Generic;

namespace Stigma.Implementation
{
    public class AttackOnPebble : DayFloorStigma
    {
        /// <summary>
        /// Each player's effect by its holder, kept at apply time so removal can take back each
        /// player's own effect.
        /// </summary>
        private readonly Dictionary<LastingEffects.LastingEffectHolder, LastingEffects.LastingEffect> _lastingEffects = new();

        protected override string UpgradeId => "Stigma_AttackOnPebble";

        protected override int DurationInDays => (int)Data.Params[0];

        private float ScaleMultiplier => Data.Params[1];

        protected override void OnCmdApply()
        {
            // Cleared so that a repeat apply holds only the effects added by this call.
            _lastingEffects.Clear();

            foreach (var player in PlayerManager.Players)
            {
                var playerObjectController = player.Player;

                var effect = new LastingEffects.GiantEffect(playerObjectController, float.PositiveInfinity, ScaleMultiplier);

                playerObjectController.LastingEffectHolder.Add(effect);
                _lastingEffects[playerObjectController.LastingEffectHolder] = effect;
            }
        }

        protected override void OnCmdRemove()
        {
            foreach (var player in PlayerManager.Players)
            {
                var playerObjectController = player.Player;

                // A player whose holder has no entry is skipped, so nothing is removed from that
                // player.
                if (_lastingEffects.TryGetValue(playerObjectController.LastingEffectHolder, out var effect))
                {
                    playerObjectController.LastingEffectHolder.Remove(effect);
                }
            }
        }
    }
}
