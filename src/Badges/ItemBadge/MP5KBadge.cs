
/*
 * Applying this badge enables Spawner_RangedBox_4 and drops Item_MP5K; its text shows that item's
 * trait.
 */
namespace Badges.ItemBadge
{
    public class MP5KBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_MP5K";
        public override string ItemId => "Item_MP5K";
        protected override string SpawnerId => "Spawner_RangedBox_4";
    }
}
