/*
 * Applying this badge enables Spawner_RangedBox_1 and drops Item_CombatBoots; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class CombatBootsBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_CombatBoots";
        public override string ItemId => "Item_CombatBoots";
        protected override string SpawnerId => "Spawner_RangedBox_1";
    }
}
