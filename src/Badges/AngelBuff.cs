/*
 * Declares the "Badge_AngelBuff" badge, adding nothing to Badge beyond Weaved returning true.
 */
namespace Badges
{
    public class AngelBuff : Badge
    {
        protected override string UpgradeId => "Badge_AngelBuff";

        public override bool Weaved() => true;

    }
}
