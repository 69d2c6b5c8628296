/*
 * Applying this badge enables Spawner_RangedBox_3 and drops Item_Shuriken; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class ShurikenBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Shuriken";
        public override string ItemId => "Item_Shuriken";
        protected override string SpawnerId => "Spawner_RangedBox_3";
    }
}
