/*
 * Applying this badge enables Spawner_RangedBox_4 and drops Item_MiniGun; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class MiniGunBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_MiniGun";
        public override string ItemId => "Item_MiniGun";
        protected override string SpawnerId => "Spawner_RangedBox_4";
    }
}
