/*
 * For a number of days, eating fully heals the eater. The server subscribes to every player's eat
 * event on apply and unsubscribes on removal.
 */
namespace Stigma.Implementation
{
    public class FeastBlessing : DayFloorStigma
    {
        protected override string UpgradeId => "Stigma_FeastBlessing";
        protected override int DurationInDays => (int)Data.Params[0];

        protected override void OnCmdApply()
        {
            foreach (var player in PlayerManager.Players)
            {
                player.Player.ItemHolder.OnEatEvent += OnPlayerEat;
            }
        }

        private void OnPlayerEat(object sender, ItemEventArgs e)
        {
            // The sender must be an ItemHolder whose current entity is a Player.
            if (sender is not ItemHolder itemHolder)
                return;

            if (itemHolder.CurrentEntity is not Player player)
                return;

            // Heals by the full max health, which tops up any current HP.
            player.TakeHeal(new HealEvent(player, player.Stat.MaxHealth.Value));
        }

        protected override void OnCmdRemove()
        {
            foreach (var player in PlayerManager.Players)
            {
                player.Player.ItemHolder.OnEatEvent -= OnPlayerEat;
            }
        }
    }
}
