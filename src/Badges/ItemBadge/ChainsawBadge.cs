
/*
 * Applying this badge enables Spawner_MeleeBox_4 and drops Item_Chainsaw; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class ChainsawBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Chainsaw";
        public override string ItemId => "Item_Chainsaw";
        protected override string SpawnerId => "Spawner_MeleeBox_4";
    }
}
