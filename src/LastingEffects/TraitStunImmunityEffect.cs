/*
 * A marker effect with no behavior of its own; its presence, checked by id, blocks
 * TraitStunEffect.
 */
using Data;
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
    public class TraitStunImmunityEffect : LastingEffect
    {
        public TraitStunImmunityEffect()
        {
        }

        public TraitStunImmunityEffect(Entity attacker, float duration)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_TraitStunImmunity_23"), attacker, duration);
        }
    }
}
