/*
 * Base for badges that buff players one by one: the command side calls ApplyToPlayer or
 * DisapplyToPlayer for each entry in PlayerManager.Players, and the RPC side calls the Rpc
 * variants over an array taken from that list. Subclasses supply all four per-player steps and
 * share Factor.
 */
namespace Badges
{
    public abstract class BuffBadge : Badge
    {
        protected abstract void ApplyToPlayer(Player player);

        protected abstract void DisapplyToPlayer(Player player);

        protected abstract void RpcApplyToPlayer(Player player);

        protected abstract void RpcDisapplyToPlayer(Player player);

        /// <summary>
        /// Params[0] is a percent bonus turned into a multiplier: 20 gives (20 + 100) / 100 = 1.2.
        /// </summary>
        protected float Factor => (Data.Params[0] + 100) / 100;

        protected override void OnCmdApply()
        {
            foreach (var player in PlayerManager.Players)
            {
                ApplyToPlayer(player.Player);
            }
        }

        protected override void OnCmdRemove()
        {
            foreach (var player in PlayerManager.Players)
            {
                DisapplyToPlayer(player.Player);
            }
        }

        protected override void OnRpcApply()
        {
            foreach (var player in PlayerManager.Players.ToArray())
            {
                RpcApplyToPlayer(player.Player);
            }
        }

        protected override void OnRpcRemove()
        {
            foreach (var player in PlayerManager.Players.ToArray())
            {
                RpcDisapplyToPlayer(player.Player);
            }
        }

        public override bool Weaved() => true;
    }
}
