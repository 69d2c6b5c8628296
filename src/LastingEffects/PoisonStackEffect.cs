/*
 * Each instance is one poison stack: applying it refreshes or creates the holder's PoisonEffect,
 * whose tick damage counts these stacks, and while it lasts it keeps that PoisonEffect from
 * running out before it.
 */
using CyvaVan.Data;
using Scripts.Effect;
using UnityEngine;

namespace LastingEffects
{
	public class PoisonStackEffect : LastingEffect
	{
		public PoisonStackEffect() { }

		public PoisonStackEffect(Entity attacker, float duration)
		{
			var data = Database.Search<Data.StatusEffect>("StatusEffect_PoisonStack_26");

			// A player attacker's tick-duration multiplier lengthens the stack, e.g. 1.5 × 4 s
			// gives 6 s.
			if (attacker is Player attackerPlayer) duration = attackerPlayer.PlayerStat.TickEffectDurationMultiplier.Value * duration;

			SetParameters(data, attacker, duration, null, 0, DamageType.None);
		}


		public override void OnCmdApply()
		{
			base.OnCmdApply();

			if (Holder == null) return;

			var casterPlayer = Caster as Player;
			var damageType = (casterPlayer is { TraitHolder: { IsToxicPoison: true } } ? DamageType.Toxic | DamageType : DamageType.NormalPoison | DamageType);

			Vector2 position = default;
			if (EffectObject is SeperatedEffect seperatedEffect)
				position = seperatedEffect.GetRandomEffectTransformPosition();
			else
				position = Holder.Entity.CenterPos;

			var poison = Holder.GetEffect<PoisonEffect>();
			if (poison != null)
			{
				// The existing poison is only extended, never shortened, and it takes over this
				// stack's caster so later ticks use that caster's attack damage.
				if (poison.TimeLeft < Duration)
				{
					poison.Duration = Duration;
					poison.TimeLeft = Duration;
				}

				poison.Caster = Caster;

				// The 0.01 hit carries the poison damage type without a damage number; players at
				// 2 health or less are skipped.
				if (Holder.Entity is not Player player || player.Health > 2)
					Holder.Entity.TakeDamage(new AttackEventBuilder(Caster, 0.01f).SetPosition(position).SetDamageType(damageType).SetKnockBackTime(0).SetDirection(Vector2.zero).SetIgnoreText(true).Build());
			}
			else
			{
				if (Holder.Entity is not Player player || player.Health > 2)
					Holder.Entity.TakeDamage(new AttackEventBuilder(Caster, 0.01f).SetPosition(position).SetDamageType(damageType).SetKnockBackTime(0).SetDirection(Vector2.zero).SetIgnoreText(true).Build());

				// The new poison gets this stack's already-scaled duration as its own.
				Holder.Add(new PoisonEffect(Caster, Duration));
			}
		}

		public override void UpdateEffect()
		{
			base.UpdateEffect();

			var poison = Holder?.GetEffect<PoisonEffect>();
			if (poison == null) return;
			// Poison with at least this stack's time left is left alone; otherwise it is
			// synced to this stack's time left.
			if (poison.TimeLeft >= TimeLeft) return;
			// Duration 갱신
			poison.Duration = TimeLeft;
			poison.TimeLeft = TimeLeft;
		}
	}
}
