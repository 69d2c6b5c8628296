
/*
 * Applying this badge enables Spawner_MeleeBox_3 and drops Item_Guitar; its text shows that item's
 * trait.
 */
namespace Badges.ItemBadge
{
    public class GuitarBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Guitar";
        public override string ItemId => "Item_Guitar";
        protected override string SpawnerId => "Spawner_MeleeBox_3";
    }
}
