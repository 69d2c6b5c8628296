/*
 * Heals the holder by a fixed amount once per second on the server until the effect is removed.
 */
using Cysharp.Threading.Tasks;
using Helpers;
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
	public class RegenerationEffect : LastingEffect
	{
		private const float Delay = 1;
		private float _timer;

		public RegenerationEffect() { }

		public RegenerationEffect(Entity healer, float duration, float healAmount)
		{
			var data = Database.Search<Data.StatusEffect>("StatusEffect_Regeneration_06");
			SetParameters(data, healer, duration, new[] { healAmount }, 0, DamageType.None);
		}

		private float HealAmount => Parameters[0];

		public override void OnCmdApply()
		{
			UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, RemoveCancelToken);
		}

		private void OnUpdate()
		{
			if (!Mirror.NetworkServer.active) return; // 서버에서만 수행

			// _timer starts at 0, so the first heal lands on the first update, then one follows
			// every Delay seconds.
			_timer -= Time.deltaTime;
			if (_timer < 0)
				_timer = Delay;
			else
				return;

			// No heal is sent at full health, so nothing is shown or processed then.
			if (Holder.Entity.Health < Holder.Entity.Stat.MaxHealth.Value)
				Holder.Entity.TakeHeal(new HealEvent(Caster, HealAmount, HealEventTypes.DefaultHeal, isDamageText: true, isCalculatedOnStatics: true, isProcessable: true));
		}
	}
}
