/*
 * Raises each player's eat speed by a flat 100 for a number of days set by the first parameter.
 * Apply adds one modifier per player, and remove takes those modifiers off again by source.
 */
namespace Stigma.Implementation
{
    public class FoodFighters : DayFloorStigma
    {
        protected override string UpgradeId => "Stigma_FoodFighters";
        protected override int DurationInDays => (int)Data.Params[0];

        protected override void OnRpcApply()
        {
            foreach (var playerController in PlayerManager.Players)
            {
                var targetPlayer = playerController.Player;
                var modifier = new StatModifierAdditive(this, 100, StatOrderType.Flat);
                targetPlayer.PlayerStat.EatSpeed.AddStatModifier(modifier);
            }
        }

        protected override void OnRpcRemove()
        {
            foreach (var playerController in PlayerManager.Players)
            {
                var targetPlayer = playerController.Player;
                // Removing by source finds the modifier added on apply without keeping a reference
                // to it.
                targetPlayer.PlayerStat.EatSpeed.RemoveStatModifierFromSource(this);
            }
        }
    }
}
