/*
 * Applying this badge enables Spawner_RangedBox_3 and drops Item_ThrowingStar; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class ThrowingStarBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_ThrowingStar";
        public override string ItemId => "Item_ThrowingStar";
        protected override string SpawnerId => "Spawner_RangedBox_3";
    }
}
