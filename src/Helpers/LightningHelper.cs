/*
 * Takes a pooled lightning object at the hit point and initializes it with the attacker, target,
 * damage multiplier, chain count and radius. The defaults give zero chains, full damage and zero
 * radius.
 */
using CyvaVan.Util;
using UnityEngine;

namespace Helpers
{
    public struct LightningHelper
    {
        /// <summary>
        /// The prefab path is resolved through the Value property when lightning is summoned.
        /// </summary>
        private static readonly LazyResource<Traits.Lightning> Lightning = "Network/Traits/Lightning";

        public static void SummonLightning(LivingEntity attacker, LivingEntity target, Vector2 hitPos,
            int chainCount = 0, float damageMultiplier = 1, float radius = 0)
        {
            PoolManager.Get(Lightning.Value, hitPos, Quaternion.identity, null)
                .Initialize(attacker, target, damageMultiplier, chainCount, hitPos, radius);
        }
    }
}
