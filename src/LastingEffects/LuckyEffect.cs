/*
 * Multiplies an entity's luck by a factor given at construction for a duration. Server removal
 * drops every stat modifier from this source.
 */
using CyvaVan.Data;

namespace LastingEffects
{
    public class LuckyEffect : LastingEffect
    {
        public LuckyEffect()
        {
        }

        public LuckyEffect(Entity attacker, float duration, float luckFactor)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Lucky_30"), attacker, duration, new[] { luckFactor });
        }

        /// <summary>
        /// The only parameter, supplied through the three-argument constructor and used as the luck
        /// multiplier value.
        /// </summary>
        private float LuckFactor => Parameters[0];

        public override void OnCmdApply()
        {
            Holder.Entity.Stat.Luck.AddStatModifier(new StatModifierMultiplicative(this, LuckFactor));
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
        }
    }
}
