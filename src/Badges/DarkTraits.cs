/*
 * Declares the "Badge_DarkTraits" badge, adding nothing to Badge beyond Weaved returning true.
 */
namespace Badges
{
    public class DarkTraits : Badge
    {
        protected override string UpgradeId => "Badge_DarkTraits";

        public override bool Weaved() => true;
    }
}
