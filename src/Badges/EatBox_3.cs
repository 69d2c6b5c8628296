/*
 * Supplies upgrade id "Badge_EatBox_3" and spawner id "Spawner_EatBox_3" to EatBoxUpgrade.
 */
namespace Badges
{
    public class EatBox_3 : EatBoxUpgrade
    {
        protected override string UpgradeId => "Badge_EatBox_3";
        protected override string SpawnerId => "Spawner_EatBox_3";

        public override bool Weaved() => true;
    }
}
