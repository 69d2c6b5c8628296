/*
 * Declares three ranged box tiers that only supply upgrade and spawner ids to RangedBoxUpgrade. It
 * also declares a tutorial ranged box, built on WeaponUnlockUpgrade, that names a fixed item id as
 * well.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Badges.ItemBadge;
using Random = UnityEngine.Random;
namespace Badges
{
    public class RangedBox_1 : RangedBoxUpgrade
    {
        protected override string UpgradeId => "Badge_RangedBox_1";
        protected override string SpawnerId => "Spawner_RangedBox_1";
    }

    public class RangedBox_2 : RangedBoxUpgrade
    {
        protected override string UpgradeId => "Badge_RangedBox_2";
        protected override string SpawnerId => "Spawner_RangedBox_2";
    }

    public class RangedBox_3 : RangedBoxUpgrade
    {
        protected override string UpgradeId => "Badge_RangedBox_3";
        protected override string SpawnerId => "Spawner_RangedBox_3";
    }

    public class TutorialRangedBox : WeaponUnlockUpgrade
    {
        protected override string UpgradeId => "Badge_TutorialRangedBox_1";
        public override string ItemId => "Item_HighHeel";
        protected override string SpawnerId => "Spawner_NoTraitRangedBox_1";

	    /// <summary>
	    /// Applying on the command side starts a spawn from the tutorial spawner without awaiting
	    /// it, so OnCmdApply returns before the spawn finishes.
	    /// </summary>
	    protected override void OnCmdApply() => SpawnAsync(SpawnerId).Forget();
    }
}
