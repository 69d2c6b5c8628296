
/*
 * Applying this badge enables Spawner_EatBox_2 and drops Item_Tshrit near the upgrader.
 */
namespace Badges.ItemBadge
{
    public class SmallArmorBadge : ItemUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_SmallArmor";
        public override string ItemId => "Item_Tshrit";
        protected override string SpawnerId => "Spawner_EatBox_2";
    }
}
