/*
 * Applying this badge enables Spawner_RangedBox_2 and drops Item_Ruler; its text shows that item's
 * trait.
 */
namespace Badges.ItemBadge
{
    public class RulerBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Ruler";
        public override string ItemId => "Item_Ruler";
        protected override string SpawnerId => "Spawner_RangedBox_2";
    }
}
