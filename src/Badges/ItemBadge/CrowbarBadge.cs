/*
 * Applying this badge enables Spawner_MeleeBox_2 and drops Item_Crowbar; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class CrowbarBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Crowbar";
        public override string ItemId => "Item_Crowbar";
        protected override string SpawnerId => "Spawner_MeleeBox_2";
    }
}
