/*
 * Applying this badge enables Spawner_MeleeBox_3 and drops Item_Mace; its text shows that item's
 * trait.
 */
namespace Badges.ItemBadge
{
    public class MaceBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Mace";
        public override string ItemId => "Item_Mace";
        protected override string SpawnerId => "Spawner_MeleeBox_3";
    }
}
