/*
 * Applying this badge enables Spawner_RangedBox_3 and drops Item_EM12; its text shows that item's
 * trait.
 */
namespace Badges.ItemBadge
{
    public class EM12Badge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_EM12";
        public override string ItemId => "Item_EM12";
        protected override string SpawnerId => "Spawner_RangedBox_3";
    }
}
