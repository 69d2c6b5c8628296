/*
 * Supplies upgrade id "Badge_EatBox_2" and spawner id "Spawner_EatBox_2" to EatBoxUpgrade.
 */
namespace Badges
{
    public class EatBox_2 : EatBoxUpgrade
    {
        protected override string UpgradeId => "Badge_EatBox_2";
        protected override string SpawnerId => "Spawner_EatBox_2";

        public override bool Weaved() => true;
    }
}
