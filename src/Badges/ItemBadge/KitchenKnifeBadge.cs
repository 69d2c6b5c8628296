
/*
 * Applying this badge enables Spawner_MeleeBox_3 and drops Item_KitchenKnife; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class KitchenKnifeBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_KitchenKnife";
        public override string ItemId => "Item_KitchenKnife";
        protected override string SpawnerId => "Spawner_MeleeBox_3";
    }
}
