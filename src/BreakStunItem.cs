/*
 * Breaks with a shockwave flash and, on the server, blinds living entities within a radius.
 * OnBreak spawns the flash wherever it runs, then returns on clients. On the server it checks
 * every entity's distance and starts a short delayed task per target, which adds a blind effect
 * credited to the previous holder's entity.
 */
using System;

using Cysharp.Threading.Tasks;

using Data.Items;

using CyvaVan.Util;

using Mirror;
using Setting;


using UnityEngine;

public class BreakStunItem : BreakHandle
{
	private static readonly LazyAddressable<GameObject> FlashEffect = new("ShockWaveEffect");

	[SerializeField] private float _radius = 3f;

	[SerializeField] private float _stunTime = 0.8f;

	public override void OnBreak(AttackEvent attackEvent)
	{
		base.OnBreak(attackEvent);

		var flash = NetworkSingleton<EffectManager>.Instance
			.CreateEffect(FlashEffect.Value, transform.position, Quaternion.identity);

		// Scale equals the radius, so a radius of 3 makes the effect (3, 3, 3).
		flash.transform.localScale = Vector3.one * _radius;
		// When this graphic setting is on, the flash is tinted a dim translucent grey.
		if (Settings.Game.Graphic.FlashBrightness.Value.Value)
		{
			flash.ChangeColor(new Color(0.3f, 0.3f, 0.3f, 0.3f));
		}
		
		// Only the server applies stuns, so they are added once.
		if (!NetworkServer.active)
		{
			return;
		}

		foreach (var entity in MonoSingleton<EntityManager>.Instance.GetEntitiesByType(EntityType.All))
		{
			if (entity is not LivingEntity livingEntity)
			{
				continue;
			}

			if (Vector3.Distance(transform.position, livingEntity.transform.position) > _radius)
			{
				continue;
			}

			var stunTime = _stunTime;

			// Rolling players are skipped, and other players get half the stun: 0.8 becomes 0.4.
			if (entity is Player player)
			{
				if (player.PlayerRoll.IsRolling)
				{
					continue;
				}

				stunTime = _stunTime / 2f;
			}
			
			BlindTask(livingEntity, stunTime).Forget();
		}
	}

	async UniTask BlindTask(LivingEntity livingEntity, float stunTime)
	{
		// If this object is destroyed during the 0.1 second wait, the wait is cancelled and no
		// blind is added.
		await UniTask.Delay(TimeSpan.FromSeconds(0.1f), DelayType.DeltaTime,
			PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());

		livingEntity.LastingEffectHolder.Add(new LastingEffects.BlindEffect(
			Item == null || Item.PrevHolder == null ? null : Item.PrevHolder.CurrentEntity, stunTime));
	}
}
