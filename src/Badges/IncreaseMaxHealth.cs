/*
 * A BuffBadge that raises each player's max health by the Params[0] percent and shows a
 * stat-increase text; removal drops the modifier, and the RPC removal does nothing.
 */
using Mirror;

namespace Badges
{
    public class IncreaseMaxHealth : BuffBadge
    {
        protected override string UpgradeId => "Badge_IncreaseMaxHealth";

        protected override void ApplyToPlayer(Player player)
        {
            // The modifier carries just the gain: base 100 with Factor 1.25 adds 25.
            float result = player.Stat.MaxHealth.BaseValue * Factor - player.Stat.MaxHealth.BaseValue;
            player.Stat.MaxHealth.AddStatModifier(new StatModifierAdditive(this, result, StatOrderType.Multiply));
        }

        protected override void DisapplyToPlayer(Player player)
        {
            player.Stat.MaxHealth.RemoveStatModifierFromSource(this);
        }

        protected override void RpcApplyToPlayer(Player player)
        {
            // The text is created only where the server is active.
            if (NetworkServer.active)
            {
                NetworkSingleton<NPCTextManager>.Instance.CreateNPCText<StatIncreaseString>(player.transform.position, new()
                {
                    StatType = StatType.MaxHealth
                }, 2.0f, NPCTextType.Normal);
            }
        }

        protected override void RpcDisapplyToPlayer(Player player)
        {
        }

        public override bool Weaved() => true;
    }
}
