
/*
 * Applying this badge enables Spawner_MeleeBox_3 and drops Item_BigSword; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class BigSwordBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_BigSword";
        public override string ItemId => "Item_BigSword";
        protected override string SpawnerId => "Spawner_MeleeBox_3";
    }
}
