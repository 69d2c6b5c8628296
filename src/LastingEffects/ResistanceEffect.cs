/*
 * Multiplies the holder's armor by the given factor for as long as the effect lasts.
 */
using CyvaVan.Data;

namespace LastingEffects
{
	public class ResistanceEffect : LastingEffect
	{
		public ResistanceEffect() { }

		public ResistanceEffect(Entity attacker, float duration, float resistanceFactor)
		{
			var data = Database.Search<Data.StatusEffect>("StatusEffect_Resistance_13");
			SetParameters(data, attacker, duration, new[] { resistanceFactor }, 0, DamageType.None);
		}

		private float ResistanceFactor => Parameters[0];

		public override void OnCmdApply()
		{
			Holder.Entity.Stat.Armor.AddStatModifier(new StatModifierMultiplicative(this, ResistanceFactor, StatOrderType.SecondLayer));
		}

		public override void OnCmdRemove()
		{
			base.OnCmdRemove();

			// Removes every modifier this instance added on any stat, which here is only the armor
			// one.
			Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
		}
	}
}
