/*
 * Gives every current player one extra trait slot, through an RPC and a late additive modifier on
 * their max slot stat, then one frame later lowers the condition state from 1 to 0, which meets
 * the objective.
 */
using Cysharp.Threading.Tasks;
using Mirror;

namespace Stigma.Implementation
{
    public class AddTraitSlotStigma : Stigma<int>
    {
        protected override string UpgradeId => "Stigma_AddTraitSlotStigma";

        protected override int InitialState => 1;

        protected override bool ConditionObjective(int state)
        {
            return state <= 0;
        }

        protected override void OnCmdApply()
        {
            foreach (var player in PlayerManager.Players)
            {
                var playerObjectController = player.Player;

                playerObjectController.TraitHolder.RpcAddTraitSlot(1);
                playerObjectController.PlayerStat.MaxSlotCount.AddStatModifier(new StatModifierAdditive(this, 1, StatOrderType.Late));
            }

            // The frame delay makes the decrement land only after this apply step has returned.
            DecreaseConditionStateDelayed().Forget();
        }

            private async UniTaskVoid DecreaseConditionStateDelayed()
            {
                await UniTask.DelayFrame(1);
                ConditionState--;
            }
        }
    }
