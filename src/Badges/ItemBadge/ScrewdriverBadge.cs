
/*
 * Applying this badge enables Spawner_RangedBox_2 and drops Item_Screwdriver; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class ScrewdriverBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Screwdriver";
        public override string ItemId => "Item_Screwdriver";
        protected override string SpawnerId => "Spawner_RangedBox_2";
    }
}
