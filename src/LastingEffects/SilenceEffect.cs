/*
 * Silences the holder by multiplying its attack damage by zero until removal, which clears every
 * modifier from this source.
 */
using CyvaVan.Data;

namespace LastingEffects
{
	public class SilenceEffect : LastingEffect
	{
		public SilenceEffect() { }

		public SilenceEffect(Entity attacker, float duration)
		{
			var data = Database.Search<Data.StatusEffect>("StatusEffect_Silence_07");
			SetParameters(data, attacker, duration, null, 0, DamageType.None);
		}

		public override void OnCmdApply()
		{
			Holder.Entity.Stat.AttackDamage.AddStatModifier(new StatModifierMultiplicative(this, 0f, StatOrderType.SecondLayer));
		}


		public override void OnCmdRemove()
		{
			base.OnCmdRemove();
			Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
		}
	}
}
