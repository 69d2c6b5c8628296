/*
 * Declares the "Badge_BrainExplosion" badge, adding nothing to Badge beyond Weaved returning true.
 */
namespace Badges
{
    public class BrainExplosion : Badge
    {
        protected override string UpgradeId => "Badge_BrainExplosion";

        public override bool Weaved() => true;
    }
}
