/*
 * Applying this badge enables Spawner_MeleeBox_3 and drops Item_Karambit; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class KarambitBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Karambit";
        public override string ItemId => "Item_Karambit";
        protected override string SpawnerId => "Spawner_MeleeBox_3";
    }
}
