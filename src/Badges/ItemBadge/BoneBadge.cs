/*
 * Applying this badge enables Spawner_MeleeBox_1 and drops Item_Bone; its text shows that item's
 * trait.
 */
namespace Badges.ItemBadge
{
    public class BoneBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Bone";
        public override string ItemId => "Item_Bone";
        protected override string SpawnerId => "Spawner_MeleeBox_1";
    }
}
