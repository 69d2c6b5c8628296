
/*
 * Applying this badge enables Spawner_MeleeBox_4 and drops Item_Excalibur; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class ExcailburBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Excailbur";
        public override string ItemId => "Item_Excalibur";
        protected override string SpawnerId => "Spawner_MeleeBox_4";
    }
}
