/*
 * Applying this badge enables Spawner_MeleeBox_2 and drops Item_PedestrianSign; its text shows
 * that item's trait.
 */
namespace Badges.ItemBadge
{
    public class PedestrianSignBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_PedestrianSign";
        public override string ItemId => "Item_PedestrianSign";
        protected override string SpawnerId => "Spawner_MeleeBox_2";
    }
}
