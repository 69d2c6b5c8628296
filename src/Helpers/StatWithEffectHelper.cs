/*
 * Couples a server-side stat modifier with a visual effect on one entity. Create adds the modifier
 * and spawns the effect at the target's center. Dispose removes the modifier and disposes of the
 * effect.
 */
using System;
using Mirror;
using UnityEngine;

namespace Helpers
{
    public struct StatWithEffectHelper : IDisposable
    {
        private LivingEntity Target { get; }
        private StatType Stat { get; }
        private StatModifier Modifier { get; }

        private Effect Effect { get; set; }

        private StatWithEffectHelper(LivingEntity target, StatType stat, StatModifier modifier)
        {
            Modifier = modifier;
            Stat = stat;
            Target = target;
            Effect = null;
            // The modifier is applied by the constructor itself, before Create assigns the effect.
            Setup();
        }
        
        private void Setup()
        {
            if (NetworkServer.active)
                Target.Stat[Stat].AddStatModifier(Modifier);
        }
        
        public void Dispose()
        {
            if (NetworkServer.active)
                Target.Stat[Stat].RemoveStatModifier(Modifier);
            // Effect is assigned by Create after construction, so Dispose depends on the helper
            // having been made through Create.
            Effect.Dispose();
        }

        /// <summary>
        /// The object initializer runs after the constructor, so the stat change comes before the
        /// effect spawn.
        /// </summary>
        public static StatWithEffectHelper Create(LivingEntity target, GameObject effect, StatType stat, StatModifier modifier)
        {
            return new StatWithEffectHelper(target, stat, modifier)
            {
                Effect = EffectSpawnHelper.Create(effect).Spawn(target.Center)
            };
        }
    }
}
