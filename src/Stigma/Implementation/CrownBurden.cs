/*
 * On the command side, this stigma slows the current king for a number of days given by the first
 * data parameter. It adds a multiplicative move-speed modifier, taken from the second parameter
 * and sourced to this stigma. Removal strips every modifier with that source.
 */
using Data;

namespace Stigma.Implementation
{
    public class CrownBurden : DayFloorStigma
    {
        protected override string UpgradeId => "Stigma_CrownBurden";
        protected override int DurationInDays => (int)Data.Params[0];

        private float SpeedMultiplier => Data.Params[1];

        protected override void OnCmdApply()
        {
            foreach (var player in PlayerManager.Players)
            {
                // Null entries are skipped; only the first king found gets the modifier.
                if (player != null && player.Player.IsKing)
                {
                    var targetPlayer = player.Player;
                    var statModifier = new StatModifierMultiplicative(this, SpeedMultiplier);
                    targetPlayer.Stat.MoveSpeed.AddStatModifier(statModifier);
                    // Returning here keeps a second king, if present, from stacking another
                    // modifier.
                    return;
                }
            }
        }

        /// <summary>
        /// Removal clears this stigma's modifier from every player, so it is removed even if the
        /// crown moved.
        /// </summary>
        protected override void OnCmdRemove()
        {
            foreach (var player in PlayerManager.Players)
            {
                if (player != null)
                {
                    player.Player.Stat.MoveSpeed.RemoveStatModifierFromSource(this);
                }
            }
        }
    }
}
