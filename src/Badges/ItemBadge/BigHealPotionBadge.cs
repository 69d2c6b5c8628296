
/*
 * Applying this badge enables Spawner_EatBox_3 and drops Item_BigHealPotion near the upgrader.
 */
namespace Badges.ItemBadge
{
    public class BigHealPotionBadge : ItemUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_BigHealPotion";
        public override string ItemId => "Item_BigHealPotion";
        protected override string SpawnerId => "Spawner_EatBox_3";
    }
}
