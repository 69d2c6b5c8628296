/*
 * A BuffBadge that adds to each player's PunchDamage and shows a "PunchDamage" text where the
 * server is active; removal drops the modifier.
 */
using Mirror;

namespace Badges
{
    public class IncreasePunchDamage : BuffBadge
    {
        protected override string UpgradeId => "Badge_IncreasePunchDamage";

        protected override void ApplyToPlayer(Player player)
        {
            // The bonus is computed once at apply time from current attack damage plus current
            // punch damage: 30 + 10 with Factor 1.5 adds 20.
            float destValue = player.Stat.AttackDamage.Value + player.PlayerStat.PunchDamage.Value;
            float result = destValue * Factor - destValue;
            player.PlayerStat.PunchDamage.AddStatModifier(new StatModifierAdditive(this, result, StatOrderType.Multiply));
        }

        protected override void DisapplyToPlayer(Player player)
        {
            player.PlayerStat.PunchDamage.RemoveStatModifierFromSource(this);
        }

        protected override void RpcApplyToPlayer(Player player)
        {
            if (NetworkServer.active)
            {
                NetworkSingleton<NPCTextManager>.Instance.CreateNPCText<StatIncreaseString>(player.transform.position, new()
                {
                    OtherType = "PunchDamage"
                }, 2.0f, NPCTextType.Normal);
            }
        }

        protected override void RpcDisapplyToPlayer(Player player)
        {

        }

        public override bool Weaved() => true;
    }
}
