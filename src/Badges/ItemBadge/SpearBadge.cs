/*
 * Applying this badge enables Spawner_MeleeBox_3 and drops Item_Spear; its text shows that item's
 * trait.
 */
namespace Badges.ItemBadge
{
    public class SpearBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Spear";
        public override string ItemId => "Item_Spear";
        protected override string SpawnerId => "Spawner_MeleeBox_3";
    }
}
