/*
 * Multiplies the holder's move speed by the swiftness factor and removes that modifier when the
 * effect ends.
 */
using Data;
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
    public class SwiftnessEffect : LastingEffect
    {
        public SwiftnessEffect()
        {
        }

        public SwiftnessEffect(Entity attacker, float duration, float swiftnessFactor)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Swiftness_10"), attacker, duration, new float[]
            {
                swiftnessFactor
            });
        }

        private float SwiftnessFactor => Parameters[0];

        public override void OnCmdApply()
        {
            // A factor of 1.25 turns speed 4 into 5, at the final rate stage.
            Holder.Entity.Stat.MoveSpeed.AddStatModifier(new StatModifierMultiplicative(this, SwiftnessFactor,
                StatOrderType.RateFinal));
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            // Removal is by source, covering every modifier this instance added.
            Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
        }
    }
}
