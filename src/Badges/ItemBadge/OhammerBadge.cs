
/*
 * Applying this badge enables Spawner_MeleeBox_3 and drops Item_OHammer; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class OhammerBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Ohammer";
        public override string ItemId => "Item_OHammer";
        protected override string SpawnerId => "Spawner_MeleeBox_3";
    }
}
