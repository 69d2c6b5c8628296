/*
 * Holds inspector-edited effect entries and, on Awake, caches the LivingEntity on this object or a
 * parent; editor validation warns about repeated status effects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Scripts.Effect
{
    public class EffectDataContainer : MonoBehaviour
    {
        [SerializeField] public EffectData[] effectData;
        private LivingEntity _entity;

        private void Awake()
        {
            if (_entity == null)
            {
                _entity = GetComponentInParent<LivingEntity>();
            }
        }

        private void OnValidate()
        {
            var set = new HashSet<StatusEffect>();

            if (effectData == null) return;

            foreach (var effect in effectData)
            {
                // Add returns false for a repeat, so each extra occurrence logs one warning
                // pointing at this component.
                if (!set.Add(effect.statusEffect))
                {
                    Debug.LogWarning($"Duplicate status effect found: {effect.statusEffect}",
                        this);
                }
            }
        }
    }
}
