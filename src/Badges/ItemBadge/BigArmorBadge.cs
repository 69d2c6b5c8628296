
/*
 * Applying this badge enables Spawner_EatBox_3 and drops Item_Armor near the upgrader.
 */
namespace Badges.ItemBadge
{
    public class BigArmorBadge : ItemUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_BigArmor";
        public override string ItemId => "Item_Armor";
        protected override string SpawnerId => "Spawner_EatBox_3";
    }
}
