
/*
 * Applying this badge enables Spawner_EatBox_1 and drops Item_Bread near the upgrader.
 */
namespace Badges.ItemBadge
{
    public class BreadBadge : ItemUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Bread";
        public override string ItemId => "Item_Bread";
        protected override string SpawnerId => "Spawner_EatBox_1";
    }
}
