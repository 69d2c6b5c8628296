/*
 * Deals periodic poison damage on the server while the effect lasts and shows a poison visual on
 * clients. Damage per tick grows with how many PoisonStackEffect instances the holder carries, so
 * this effect is the single ticking driver that stack effects create and keep alive. OnCmdApply
 * starts an update loop tied to RemoveCancelToken, and OnRpcApply picks the toxic or normal visual
 * and sets the flag that OnUpdate reads to halve the tick interval.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Helpers;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using Scripts.Effect;
using UnityEngine;

namespace LastingEffects
{
	public class PoisonEffect : LastingEffect
	{
		private const float Delay = 0.5f;
		private Entity _attacker;
		private CancellationTokenSource _effectCancelTokenSource;
		private float _timer;
		public bool IsToxicPoison;

		private const float DamagePerStack = 1;
		private readonly LazyAddressable<GameObject> _toxicPoisonEffect = new("ToxicPoisonEffect");

		public PoisonEffect() { }

		public PoisonEffect(Entity attacker, float duration)
		{
			var data = Database.Search<Data.StatusEffect>("StatusEffect_Poison_04");

			SetParameters(data, attacker, duration, null, 0, DamageType.None);
			_attacker = attacker;
		}

		public override void OnCmdApply()
		{
			// Starting the timer at Delay makes the first tick fire on the first server update;
			// with toxic poison's 0.25 s interval, the 0.5 start leaves 0.25 over, so two ticks
			// land on consecutive updates first.
			_timer = Delay;
			UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, RemoveCancelToken);
		}

		public override void OnRpcApply()
		{
			if (Caster != null && Caster.isLocalPlayer)
				SoundManager.Instance.PlaySound(new SoundData
				{
					SoundEnum = SoundEnum.Poison,
					Position = Holder.Entity.CenterPos,
					Volume = 0.6f,
					AudioType = AudioType.SFX,
					MinDistance = 2,
					MaxDistance = 8
				});

			// 독성 독
			if (Caster is Player { TraitHolder: { IsToxicPoison: true } })
			{
				IsToxicPoison = true;
				SpawnEffect(_toxicPoisonEffect.Value);
			}
			else
			{
				// 평타 독
				IsToxicPoison = false;
				SpawnEffect(Data.EffectPrefab.Value);
			}
		}

		private void SpawnEffect(GameObject effectPrefab)
		{
			if (effectPrefab == null) return;

			var effect = EffectManager.Instance.CreateEffect(effectPrefab, Holder.Entity.CenterPos);

			effect.SetTarget(Holder.Entity.Center);
			if (Holder.Entity is Player player) effect.transform.SetParent(player.PlayerFootTransform);

			// Replaces any earlier visual and restarts the scale loop with a token linked to
			// RemoveCancelToken, so one loop runs at a time and it stops when the effect is
			// removed.
			EffectObject?.Dispose();
			EffectObject = effect;

			_effectCancelTokenSource?.Cancel();
			_effectCancelTokenSource?.Dispose();
			_effectCancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(RemoveCancelToken);

			_ = UpdateScalePoisonEffect(effect.transform, Holder.Entity, _effectCancelTokenSource.Token);
			EffectObject.SetDuration(Duration);
		}

		private void OnUpdate()
		{
			if (!NetworkServer.active) return; // 서버에서만 수행

			var delay = Delay;
			if (IsToxicPoison)
				delay = Delay / 2; //독성독 시 딜레이 감소

			if (_timer < delay)
			{
				_timer += Time.deltaTime;
				return;
			}

			var stackCount = Holder.CountEffects<PoisonStackEffect>();
			var damage = DamagePerStack * stackCount;
			if (Caster is LivingEntity attacker)
			{
				// Five percent of base attack damage per stack, floored at DamagePerStack: base 40
				// with 3 stacks gives 6, while base 4 with 1 stack gives 0.2, raised to 1.
				damage = attacker.Stat.AttackDamage.BaseValue * 0.05f * stackCount;
				if (damage < DamagePerStack) damage = DamagePerStack;
				if (attacker.Team == Holder.Entity.Team) // 같은 팀이면 데미지 감소
				{
					damage = 1;
					Duration = Duration / 2;
				}
			}

			var damageType = IsToxicPoison ? DamageType.Toxic : DamageType.NormalPoison;
			if (DamageType != DamageType.None) damageType |= DamageType;

			Vector2 position = default;
			if (EffectObject is SeperatedEffect seperatedEffect)
				position = seperatedEffect.GetRandomEffectTransformPosition();
			else
				position = Holder.Entity.CenterPos;

			if (NetworkServer.active)
			{
				// Non-players always take the hit, but a player is only hit while above 2 health.
				if (Holder.Entity is not Player player || player.Health > 2)
					Holder.Entity.TakeDamage(new AttackEventBuilder(Caster, damage).SetPosition(position).SetDamageType(damageType).SetKnockBackTime(0).SetDirection(Vector2.zero).SetIgnoreEffect(true).Build());
			}

			// Subtracting instead of resetting keeps leftover time, so a slow frame does not lose
			// part of the interval.
			_timer -= delay;
		}

		private static async UniTaskVoid UpdateScalePoisonEffect(Transform target, Entity holder, CancellationToken cancellationToken)
		{
			var playerHolder = holder as Player;
			var footTransform = playerHolder?.PlayerFootTransform;

			while (!cancellationToken.IsCancellationRequested)
			{
				// Scale is the holder's centre height above its feet (or its centre offset for
				// non-players) divided by 0.545, rechecked every 100 ms; a height of 1.09 gives
				// scale 2.
				float scaleRatio = playerHolder != null ? (playerHolder.CenterPos.y - footTransform.position.y) / 0.545f : holder.CenterOffset.y / 0.545f;
				if (target != null)
					target.localScale = new Vector3(scaleRatio, scaleRatio, scaleRatio);

				await UniTask.Delay(100, false, PlayerLoopTiming.Update, cancellationToken);
			}
		}
	}
}
