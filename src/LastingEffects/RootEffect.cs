/*
 * Roots the holder by multiplying move speed by zero on the server, and anchors the visual to the
 * feet for players or to the root transform otherwise.
 */
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
	public class RootEffect : LastingEffect
	{
		public RootEffect() { }

		public RootEffect(Entity attacker, float duration)
		{
			var data = Database.Search<Data.StatusEffect>("StatusEffect_Root_01");
			SetParameters(data, attacker, duration, null, 0, DamageType.None);
		}

		public override void OnRpcApply()
		{
			base.OnRpcApply();

			if (Holder.Entity.EntityType.HasFlagNonAlloc(EntityType.Player))
				EffectObject.SetTarget((Holder.Entity as Player).PlayerFootTransform);
			else
				EffectObject.SetTarget(Holder.Entity.transform);
		}

		public override void OnCmdApply()
		{
			Holder.Entity.Stat.MoveSpeed.AddStatModifier(new StatModifierMultiplicative(this, 0.0f, StatOrderType.SecondLayer));
		}

		public override void OnCmdRemove()
		{
			base.OnCmdRemove();
			Holder.Entity.Stat.RemoveStatModifiersFromSource(this);
		}


		protected override void DeleteParticle(ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
		{
			// Whatever stop mode is requested, the root particles are stopped and cleared at once
			// instead of fading out.
			base.DeleteParticle(ParticleSystemStopBehavior.StopEmittingAndClear);
		}
	}
}
