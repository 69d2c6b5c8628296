/*
 * Gives every player a shield once, with the amount set by the first data parameter, then
 * completes one frame later as the state goes from 1 to 0. Both steps run from OnRpcApply.
 */
using Cysharp.Threading.Tasks;
using Enums;

namespace Stigma.Implementation
{
    public class ThickBelly : Stigma<int>
    {
        protected override string UpgradeId => "Stigma_ThickBelly";
        protected override int InitialState => 1;

        private float ShieldAmount => Data.Params[0];

        protected override bool ConditionObjective(int state)
        {
            return state <= 0;
        }

        protected override void OnRpcApply()
        {
            foreach (PlayerObjectController playerObjectController in PlayerManager.Players)
            {
                Player player = playerObjectController.Player;
                // The shield is recorded as an Item-type shield event, with the player as both its
                // owner and its target.
                player.AddShield(new ShieldEvent(player, ShieldAmount, ShieldEventTypes.Item));
            }
            
            DecreaseConditionStateDelayed().Forget();
        }
        
        private async UniTaskVoid DecreaseConditionStateDelayed()
        {
            // After one frame, the decrement moves the state from 1 to 0, which meets the
            // objective.
            await UniTask.DelayFrame(1);
            ConditionState--;
        }
        
        public override bool Weaved() => true;
    }
}
