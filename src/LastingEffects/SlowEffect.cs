/*
 * Lowers move speed by dividing it by the slow factor, stored as the first parameter, and removes
 * the modifier when the effect ends.
 */
using Data;
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
    public class SlowEffect : LastingEffect
    {
        public SlowEffect()
        {
        }

        public SlowEffect(Entity attacker, float duration, float slowFactor)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Slow_02"), attacker, duration, new float[] { slowFactor });
        }

        private float SlowFactor => Parameters[0];

        public override void OnCmdApply()
        {
            // A factor of 2 gives a multiplier of 0.5, halving speed at the final rate stage.
            var mult = 1 / SlowFactor;
            // When speed already reads zero no modifier is added, so removal finds none from this
            // source.
            if (Holder.Entity.Stat.MoveSpeed.Value == 0) return;
            Holder.Entity.Stat.MoveSpeed.AddStatModifier(new StatModifierMultiplicative(this, mult,
                StatOrderType.RateFinal));
        }

        public override void OnRpcApply()
        {
            base.OnRpcApply();
            // Re-targets the base visual to the holder's center; the guard is needed because the
            // base may spawn nothing.
            if (EffectObject != null && Holder != null)
                EffectObject.SetTarget(Holder.Entity.Center);
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            // Removed whatever speed reads now: another effect (a freeze) may hold it at zero
            // over the slow's modifier.
            Holder.Entity?.Stat?.RemoveStatModifiersFromSource(this);
        }
    }
}
