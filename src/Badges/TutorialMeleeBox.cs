/*
 * A tutorial melee box tied to the item "Item_Bone" through WeaponUnlockUpgrade. Applying it on
 * the command side starts a spawn from its spawner without awaiting it.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
using Badges.ItemBadge;
using Cysharp.Threading.Tasks;

namespace Badges
{
    public class TutorialMeleeBox : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_TutorialMeleeBox_1";
        public override string ItemId => "Item_Bone";
        protected override string SpawnerId => "Spawner_NoTraitMeleeBox_1";

        protected override void OnCmdApply() => SpawnAsync(SpawnerId).Forget();

    }
}
