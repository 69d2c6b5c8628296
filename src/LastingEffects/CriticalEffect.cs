/*
 * While active, multiplies the holder's critical chance by the factor given to the constructor;
 * the modifier is tagged with this effect as its source.
 */
using Data;
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
    public class CriticalEffect : LastingEffect
    {
        private float CriticalChanceFactor => Parameters[0];

        public CriticalEffect() { }
        
        public CriticalEffect(Entity attacker, float duration, float criticalChanceFactor)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Critical_31"), attacker, duration, new[] { criticalChanceFactor });
        }

        public override void OnCmdApply()
        {
            Holder.Entity.Stat.CriticalPercent.AddStatModifier(new StatModifierMultiplicative(this, CriticalChanceFactor, StatOrderType.Percentage));
        }
        
        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            // Removes every stat modifier tagged with this effect, including the critical one.
            Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
        }
    }
}
