
/*
 * Applying this badge enables Spawner_RangedBox_3 and drops Item_Shotgun; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class ShotgunBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Shotgun";
        public override string ItemId => "Item_Shotgun";
        protected override string SpawnerId => "Spawner_RangedBox_3";
    }
}
