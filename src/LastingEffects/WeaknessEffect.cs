/*
 * Divides the holder's attack damage by the weakness factor while the effect lasts.
 */
using Data;
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
    public class WeaknessEffect : LastingEffect
    {
        public WeaknessEffect()
        {
        }

        public WeaknessEffect(Entity attacker, float duration, float weaknessFactor)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Weakness_14"), attacker, duration, new float[]
            {
                weaknessFactor
            });
        }

        private float WeaknessFactor => Parameters[0];

        public override void OnCmdApply()
        {
            // A factor of 2 gives a multiplier of 0.5, so 20 damage becomes 10.
            var weaknessMod =
                new StatModifierMultiplicative(this, 1 / WeaknessFactor, StatOrderType.RateFinal);
            Holder.Entity.Stat.AttackDamage.AddStatModifier(weaknessMod);
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            // Removal by source drops the modifier this instance added.
            Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
        }
    }
}
