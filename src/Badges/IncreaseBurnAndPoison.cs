/*
 * A BuffBadge that scales each player's TickEffectDurationMultiplier by the Params[0] percent,
 * with this badge as the modifier's source so removal can find it.
 */
using Mirror;

namespace Badges
{
    public class IncreaseBurnAndPoison : BuffBadge
    {
        protected override string UpgradeId => "Badge_IncreaseBurnAndPoison";

        protected override void ApplyToPlayer(Player player)
        {
            var baseValue = player.PlayerStat.TickEffectDurationMultiplier.BaseValue;
            // Only the increase is added: base 1 with Factor 1.5 gives 0.5.
            var result = baseValue * Factor - baseValue;
            player.PlayerStat.TickEffectDurationMultiplier.AddStatModifier(new StatModifierAdditive(this, result, StatOrderType.Multiply));
        }

        protected override void DisapplyToPlayer(Player player)
        {
            player.PlayerStat.TickEffectDurationMultiplier.RemoveStatModifierFromSource(this);
        }

        protected override void RpcApplyToPlayer(Player player)
        {
            // Only a server-active instance makes the text, labeled by the class name as OtherType
            // instead of a StatType.
            if (NetworkServer.active)
            {
                NetworkSingleton<NPCTextManager>.Instance.CreateNPCText<StatIncreaseString>(player.transform.position, new()
                {
                    OtherType = nameof(IncreaseBurnAndPoison)
                }, 2.0f, NPCTextType.Normal);
            }
        }

        protected override void RpcDisapplyToPlayer(Player player)
        {
        }

        public override bool Weaved() => true;
    }
}
