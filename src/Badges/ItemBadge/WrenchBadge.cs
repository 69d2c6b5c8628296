/*
 * Applying this badge enables Spawner_MeleeBox_2 and drops Item_Wrench; its text shows that item's
 * trait.
 */
namespace Badges.ItemBadge
{
    public class WrenchBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Wrench";
        public override string ItemId => "Item_Wrench";
        protected override string SpawnerId => "Spawner_MeleeBox_2";
    }
}
