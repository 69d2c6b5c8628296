/*
 * Multiplies an entity's attack speed by a factor given at construction for a duration. Server
 * removal drops every stat modifier from this source.
 */
using CyvaVan.Data;

namespace LastingEffects
{
    public class HasteEffect : LastingEffect
    {
        public HasteEffect()
        {
        }

        public HasteEffect(Entity attacker, float duration, float hasteFactor)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Haste_11"), attacker, duration,
                new[] { hasteFactor });
        }

        /// <summary>
        /// The single parameter passed to SetParameters. It becomes the attack-speed multiplier
        /// value; for example, 1.5 while active.
        /// </summary>
        private float HasteFactor => Parameters[0];

        public override void OnCmdApply()
        {
            base.OnCmdApply();
            Holder.Entity.Stat.AttackSpeed.AddStatModifier(new StatModifierMultiplicative(this, HasteFactor));
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
        }
    }
}
