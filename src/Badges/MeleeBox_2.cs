/*
 * Declares the second melee box tier by naming its upgrade id and spawner id in two overrides;
 * everything else comes from MeleeBoxUpgrade.
 */
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
namespace Badges
{
    public class MeleeBox_2 : MeleeBoxUpgrade
    {
        protected override string UpgradeId => "Badge_MeleeBox_2";
        protected override string SpawnerId => "Spawner_MeleeBox_2";
    }
}
