/*
 * Applying this badge enables Spawner_RangedBox_2 and drops Item_Brick; its text shows that item's
 * trait.
 */
namespace Badges.ItemBadge
{
    public class BrickBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Brick";
        public override string ItemId => "Item_Brick";
        protected override string SpawnerId => "Spawner_RangedBox_2";
    }
}
