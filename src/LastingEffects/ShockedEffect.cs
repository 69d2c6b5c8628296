/*
 * Shocks a player: the server adds the Shocked visual state and drops the held item, and each
 * client tints the skin, shakes the held item for the whole duration, adds the Shocked state
 * condition and plays a sound. Removal takes back the visual state on the server and the tint and
 * state condition on clients.
 */
using DG.Tweening;
using CyvaVan.Data;
using UnityEngine;

namespace LastingEffects
{
	public class ShockedEffect : LastingEffect
	{
		private PlayerSkinColorController.TweenReference _tweenReference;
		public ShockedEffect() { }

		public ShockedEffect(Entity attacker, float duration)
		{
			var data = Database.Search<Data.StatusEffect>("StatusEffect_Shocked_29");
			SetParameters(data, attacker, duration, null, 0, DamageType.None);
		}

		#region 구현

		public override void OnCmdApply()
		{
			base.OnCmdApply();

			if (Holder == null) return;

			// 감전당한 플레이어 눈 다 보여주기
			if (Holder.Entity is Player player)
			{
				player.PlayerObjectController.VisualController.AddVisualState(VisualState.Shocked, this);
				// 아이템 없애기
				if (player.ItemHolder.HoldingItem != null) player.ItemHolder.HoldingItem.Drop();
			}
		}

		public override void OnCmdRemove()
		{
			base.OnCmdRemove();

			if (Holder == null) return;

			if (Holder.Entity is Player player)
				player.PlayerObjectController.VisualController.RemoveBySource(this);
		}

		public override void OnRpcApply()
		{
			if (Holder == null) return;

			base.OnRpcApply();

			//Cmd에서는 몸 색상 보이지 않아 그냥 Rpc에서
			if (Holder.Entity is Player player)
			{
				var color = new Color(0.54f, 0.95f, 0.96f, 1f);

				// A zero duration applies the color at once; the returned reference is kept so
				// OnRpcRemove can kill it.
				_tweenReference = player.PlayerObjectController.PlayerSkinColorController.SetSkinColor(color, 0f, Ease.Linear);

				// 흔들림 연출
				player.Item.CancelItemTween();
				player.Item.transform.DOShakePosition(Duration, 0.13f, 80, 90, false, false, ShakeRandomnessMode.Full); //흔들림 연출

				player.State.AddStateCondition(PlayerState.Shocked);
				SoundManager.Instance.PlaySound(new SoundData
				{
					SoundEnum = SoundEnum.Ghost_PlayerShocked,
					AudioType = AudioType.SFX,
					Volume = 0.7f,
					MinDistance = 1f,
					MaxDistance = 6f,
					Position = player.CenterPos,
					IsRandomPitch = true
				});
			}
		}

		public override void OnRpcRemove()
		{
			base.OnRpcRemove();

			// The tween is released before the Holder check so it is freed even when the holder is
			// gone.
			if (_tweenReference != null)
			{
				_tweenReference.Kill();
				_tweenReference = null;
			}

			if (Holder == null) return;

			if (Holder.Entity is Player player)
				player.State.RemoveStateCondition(PlayerState.Shocked);
		}

		#endregion

		protected override void DeleteParticle(ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
		{
			base.DeleteParticle(ParticleSystemStopBehavior.StopEmittingAndClear);
		}
	}
}
