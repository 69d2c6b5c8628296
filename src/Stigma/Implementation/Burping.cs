/*
 * A stigma that lasts a number of in-game days, read from the first data parameter. The RPC apply
 * step attaches OnPlayerEat to the eat event of each player listed at that moment. The RPC remove
 * step detaches the same handler from the same list.
 */
using Data;

namespace Stigma.Implementation
{
    public class Burping : DayFloorStigma
    {
        protected override string UpgradeId => "Stigma_Burping";
        protected override int DurationInDays => (int)Data.Params[0];

        protected override void OnRpcApply()
        {
            foreach (var player in PlayerManager.Players)
            {
                player.Player.ItemHolder.OnEatEvent += OnPlayerEat;
            }
        }

        private void OnPlayerEat(object sender, ItemEventArgs e)
        {
        }

        protected override void OnRpcRemove()
        {
            foreach (var player in PlayerManager.Players)
            {
                player.Player.ItemHolder.OnEatEvent -= OnPlayerEat;
            }
        }
    }
}
