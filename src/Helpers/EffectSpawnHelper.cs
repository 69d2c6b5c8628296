/*
 * Wraps one effect prefab so that callers can spawn it through the effect manager, either at a
 * fixed point or attached to a transform. Every spawn uses no rotation.
 */
using UnityEngine;

namespace Helpers
{
    public readonly struct EffectSpawnHelper
    {
        private GameObject EffectPrefab { get; }

        private EffectSpawnHelper(GameObject effectPrefab)
        {
            EffectPrefab = effectPrefab;
        }

        public static EffectSpawnHelper Create(GameObject effectPrefab)
        {
            return new EffectSpawnHelper(effectPrefab);
        }

        public Effect Spawn(Vector3 position)
        {
            return EffectManager.Instance.CreateEffect(EffectPrefab, position, Quaternion.identity);
        }

        public Effect Spawn(Transform target)
        {
            var effect = EffectManager.Instance.CreateEffect(EffectPrefab, target.position, Quaternion.identity);
            // Spawns at the target's current position first, then hands the transform to the
            // effect so it can track the target.
            effect.SetTarget(target);
            return effect;
        }
    }
}
