/*
 * Multiplies the holder's attack damage by the strength factor while the effect lasts.
 */
using Data;
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
    public class StrengthEffect : LastingEffect
    {
        public StrengthEffect()
        {
        }

        public StrengthEffect(Entity attacker, float duration, float strengthFactor)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Strength_12"), attacker, duration, new float[]
            {
                strengthFactor
            });
        }

        private float StrengthFactor => Parameters[0];

        public override void OnCmdApply()
        {
            // A factor of 1.5 turns 20 damage into 30, applied at the final rate stage.
            var strengthMod = new StatModifierMultiplicative(
                this,
                StrengthFactor,
                StatOrderType.RateFinal
            );
            Holder.Entity.Stat.AttackDamage.AddStatModifier(strengthMod);
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            // Removes every modifier this instance added, found by source.
            Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
        }
    }
}
