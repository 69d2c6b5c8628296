/*
 * Applying this badge enables Spawner_RangedBox_1 and drops Item_HighHeel; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class HighHeelBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_HighHeel";
        public override string ItemId => "Item_HighHeel";
        protected override string SpawnerId => "Spawner_RangedBox_1";
    }
}
