
/*
 * Applying this badge enables Spawner_RangedBox_3 and drops Item_ThrowingGun; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class ThrowingGunBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_ThrowingGun";
        public override string ItemId => "Item_ThrowingGun";
        protected override string SpawnerId => "Spawner_RangedBox_3";
    }
}
