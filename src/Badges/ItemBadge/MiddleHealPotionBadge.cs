
/*
 * Applying this badge enables Spawner_EatBox_2 and drops Item_HealPotion near the upgrader.
 */
namespace Badges.ItemBadge
{
    public class MiddleHealPotionBadge : ItemUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_MiddleHealPotion";
        public override string ItemId => "Item_HealPotion";
        protected override string SpawnerId => "Spawner_EatBox_2";
    }
}
