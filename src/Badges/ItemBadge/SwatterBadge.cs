
/*
 * Applying this badge enables Spawner_MeleeBox_1 and drops Item_Swatter; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class SwatterBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Swatter";
        public override string ItemId => "Item_Swatter";
        protected override string SpawnerId => "Spawner_MeleeBox_1";
    }
}
