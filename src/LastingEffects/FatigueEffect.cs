using Data;
using CyvaVan.Data;

namespace LastingEffects
{
    public class FatigueEffect : LastingEffect
    {
        private float FatigueFactor => Parameters[0];

        public FatigueEffect() { }
        
        public FatigueEffect(Entity attacker, float duration, float fatigueFactor)
        {
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Fatigue_17"), attacker, duration, new []{ fatigueFactor });
        }

        public override void OnCmdApply()
        {
            // Attack speed is divided by the factor; with factor 2, attack speed halves.
            float factor = 1 / FatigueFactor;
            
            // Holders with zero move speed get no change.
            if(Holder.Entity.Stat.MoveSpeed.Value == 0) return;
            
            Holder.Entity.Stat.AttackSpeed.AddStatModifier(new StatModifierMultiplicative(this, factor, StatOrderType.Percentage));
        }

        public override void OnCmdRemove()
        {
            base.OnCmdRemove();
            
            // Removed whatever move speed reads now: a freeze may have brought it to zero since.
            Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
        }
    }
}
