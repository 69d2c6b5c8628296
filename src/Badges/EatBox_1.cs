/*
 * Supplies upgrade id "Badge_EatBox_1" and spawner id "Spawner_EatBox_1" to EatBoxUpgrade.
 */
namespace Badges
{
    public class EatBox_1 : EatBoxUpgrade
    {
        protected override string UpgradeId => "Badge_EatBox_1";
        protected override string SpawnerId => "Spawner_EatBox_1";

        public override bool Weaved() => true;
    }
}
