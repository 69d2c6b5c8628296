
/*
 * Applying this badge enables Spawner_EatBox_1 and drops Item_SmallHealPotion near the upgrader.
 */
namespace Badges.ItemBadge
{
    public class SmallHealPotionBadge : ItemUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_SmallHealPotion";
        public override string ItemId => "Item_SmallHealPotion";
        protected override string SpawnerId => "Spawner_EatBox_1";
    }
}
