/*
 * Applying this badge enables Spawner_RangedBox_4 and drops Item_FlameThrower; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class FlameThrowerBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_FlameThrower";
        public override string ItemId => "Item_FlameThrower";
        protected override string SpawnerId => "Spawner_RangedBox_4";
    }
}
