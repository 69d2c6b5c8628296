/*
 * Base for badges that add Params[0] directly to one player stat, picked by StatType, as an
 * additive modifier in the Multiply order. The command side adds the modifier to every player or
 * removes all modifiers sourced from this badge. The RPC side shows a two-second stat-increase
 * text above each player.
 */
using ZLinq;

namespace Badges
{
    public abstract class BuffUpgrade : Badge
    {
        protected abstract StatType StatType { get; }

        private float Factor => Data.Params[0];

        protected override void OnCmdApply()
        {
            foreach (var stat in PlayerManager.Players.Select(x => x.Player.Stat[StatType]).ToArray())
            {
                stat.AddStatModifier(new StatModifierAdditive(this, Factor, StatOrderType.Multiply));
            }
        }

        protected override void OnRpcApply()
        {
            foreach (var player in PlayerManager.Players.ToArray())
            {
                NetworkSingleton<NPCTextManager>.Instance.CreateNPCText<StatIncreaseString>(player.transform.position, new()
                {
                    StatType = StatType
                }, 2.0f, NPCTextType.Normal);
            }
        }

        protected override void OnCmdRemove()
        {
            foreach (var stat in PlayerManager.Players.Select(x => x.Player.Stat[StatType]).ToArray())
            {
                stat.RemoveStatModifierFromSource(this);
            }
        }

        public override bool Weaved() => true;
    }
}
