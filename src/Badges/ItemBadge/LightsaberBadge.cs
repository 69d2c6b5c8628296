/*
 * Applying this badge enables Spawner_MeleeBox_4 and drops Item_Lightsaber; its text shows that
 * item's trait.
 */
namespace Badges.ItemBadge
{
    public class LightsaberBadge : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_Lightsaber";
        public override string ItemId => "Item_Lightsaber";
        protected override string SpawnerId => "Spawner_MeleeBox_4";
    }
}
