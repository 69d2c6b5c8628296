/*
 * Applying this badge enables Spawner_MeleeBox_2 and drops Item_Shovel; its text shows that item's
 * trait.
 */
namespace Badges.ItemBadge
{
    public class ShovelBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Shovel";
        public override string ItemId => "Item_Shovel";
        protected override string SpawnerId => "Spawner_MeleeBox_2";
    }
}
