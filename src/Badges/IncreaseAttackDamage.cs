/*
 * A BuffBadge that raises each player's attack damage by the Params[0] percent and shows a
 * stat-increase text; removal drops the modifier, and the RPC removal does nothing.
 */
using Mirror;

namespace Badges
{
    public class IncreaseAttackDamage : BuffBadge
    {
        protected override string UpgradeId => "Badge_IncreaseAttackDamage";

        protected override void ApplyToPlayer(Player player)
        {
            // Only the increase is added: base 50 with Factor 1.2 gives 60 - 50 = 10.
            float result = player.Stat.AttackDamage.BaseValue * Factor - player.Stat.AttackDamage.BaseValue;
            player.Stat.AttackDamage.AddStatModifier(new StatModifierAdditive(this, result, StatOrderType.Multiply));
        }

        protected override void DisapplyToPlayer(Player player)
        {
            player.Stat.AttackDamage.RemoveStatModifierFromSource(this);
        }

        protected override void RpcApplyToPlayer(Player player)
        {
            // The text is created only where the server is active.
            if (NetworkServer.active)
            {
                NetworkSingleton<NPCTextManager>.Instance.CreateNPCText<StatIncreaseString>(player.transform.position, new()
                {
                    StatType = StatType.AttackDamage
                }, 2.0f, NPCTextType.Normal);
            }
        }

        protected override void RpcDisapplyToPlayer(Player player)
        {

        }

        public override bool Weaved() => true;
    }
}
