using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Helpers;
using CyvaVan.Data;
using CyvaVan.Util;
using CyvaVan.Util.Extensions;
using Scripts.Effect;
using Scripts.Util;
using UnityEngine;
using ZLinq;
using Random = UnityEngine.Random;

namespace LastingEffects
{
	/// <summary>
	/// Mind control: the owning client steers the player toward the nearest living, uncontrolled
	/// player, pushed sideways away from other controlled players and from the world origin.
	/// </summary>
	public class MindControlEffect : LastingEffect
	{
		private PlayerSkinColorController.TweenReference _tweenReference;
		private readonly LazyAddressable<GameObject> _mindControlCameraEffect = new("MindControlCameraEffect");
		private MindControlCameraEffect _mindControlCameraEffectInstance;
		private RafflesiaBoss _rafflesiaBoss;

		#region 보이드 이동 로직

		private const float SeparationRadius = 2f; // 마인드컨트롤 당하는 플레이어들 사이의 최소 거리
		private const float SeparationWeight = 0.5f; // 군집 분리력의 가중치
		private const float OriginAvoidanceRadius = 3f; // 원점 회피 경계 거리
		private const float OriginAvoidanceWeight = 0.8f; // 원점 회피력 가중치

		#endregion

		public MindControlEffect() { }

		/// <summary>
		/// Server-side changes (stats, visual state, item drop) go in OnCmd*, client visuals and
		/// steering in OnRpc*.
		/// </summary>
		public MindControlEffect(Entity attacker, float duration)
		{
			var data = Database.Search<Data.StatusEffect>("StatusEffect_MindControl_37");
			SetParameters(data, attacker, duration, null, 0, DamageType.None);
		}

		// 라플레시아 찾기
		private RafflesiaBoss GetRafflesiaBoss()
		{
			foreach (var entity in EntityManager.Instance.Entities)
			{
				if (entity.Data.Id != "Entity_RafflesiaBoss_175") continue;
				return entity.GetComponent<RafflesiaBoss>();
			}

			return null;
		}

		public override void OnCmdApply()
		{
			base.OnCmdApply();
			// The boss is looked up once, at apply time; if it spawns later, the speed boost away
			// from it stays off for this effect.
			_rafflesiaBoss = GetRafflesiaBoss();
			// Non-player holders get only the base effect; every player-specific step below
			// assumes a Player.
			if (Holder.Entity is not Player player) return;

			player.PlayerObjectController.VisualController.AddVisualState(VisualState.MindControlled, this);

			// 아이템 들고있다면 무기 드랍
			if (player.ItemHolder.IsHoldingItem) player.ItemHolder.HoldingItem.Drop();

			// Speed becomes 0.4x and armor gets a fixed 80, both tagged with this effect so
			// OnCmdRemove strips exactly these.
			player.Stat.MoveSpeed.AddStatModifier(new StatModifierMultiplicative(this, 0.4f, StatOrderType.SecondLayer));
			player.Stat.Armor.AddStatModifier(new StatModifierFix(this, 80, StatOrderType.SecondLayer));
		}

		public override void OnCmdRemove()
		{
			base.OnCmdRemove();

			if (Holder.Entity is not Player player) return;

			player.PlayerObjectController.VisualController.RemoveVisualState(VisualState.MindControlled);
			player.Stat.MoveSpeed.RemoveStatModifierFromSource(this);
			player.Stat.Armor.RemoveStatModifierFromSource(this);
		}

		public override void OnRpcApply()
		{
			base.OnRpcApply();

			if (Holder.Entity is not Player player) return;

			// 색상 변경
			var color = new Color32(74, 122, 87, 255);
			_tweenReference = player.PlayerObjectController.PlayerSkinColorController.SetSkinColor(color, 0.1f, Ease.Linear);

			// Only the owning client injects steering; other clients just see the synced movement.
			if (!player.isOwned) return;

			player.Move.MoveProcessor.Add(OnMove); // 이동 처리는 각자 클라이언트

			// 플레이어 움직임 제어 코드 비활성화
			player.PlayerController.enabled = false;


			if (!player.isLocalPlayer) return;
			// 연출 이펙트 생성
			_mindControlCameraEffectInstance = PoolManager.Get(_mindControlCameraEffect.Value, Define.UICam.transform).GetComponent<MindControlCameraEffect>();
		}

		public override void OnRpcRemove()
		{
			base.OnRpcRemove();

			if (Holder.Entity is not Player player) return;

			// This early return also skips restoring movement and PlayerController when no tween
			// was stored, so the color tween and the control restore stay coupled.
			if (_tweenReference == null) return;
			_tweenReference.Kill();
			_tweenReference = null;

			if (!player.isOwned) return;

			player.Move.MoveProcessor.Remove(OnMove);
			// 움직임 멈춤 및 플레이어 조작 복구
			player.Move.SetInputDirection(Vector2.zero);
			player.SetRealMove(Vector2.zero);
			player.PlayerController.enabled = true;

			if (!player.isLocalPlayer) return;
			if (_mindControlCameraEffectInstance == null) return;
			_mindControlCameraEffectInstance.Remove();
			_mindControlCameraEffectInstance = null;
		}

		/// <summary>
		/// Move-processor hook: computes a velocity and passes it on through next instead of the
		/// incoming value.
		/// </summary>
		private void OnMove(Vector2 value, Action<Vector2> next)
		{
			if (Holder.Entity is not Player player) return;
			// Returning without calling next drops this frame's move entirely.
			if (!player.State.CanMove) return;

			var entityTransform = Holder.Entity.transform;

			#region 타겟 설정 로직

			// 자신이 아니고, 살아있고, 마인드컨트롤 당하지 않은 플레이어 탐색
			var nearestPlayerPos = PlayerManager.Players
				.Where(x => x.Player != player)
				.Where(x => !x.Player.IsDead)
				.Where(x => !x.Player.LastingEffectHolder.HasEffect<MindControlEffect>())
				.Select(x => x.transform.position)
				.OrderBy(position => (position - entityTransform.position).sqrMagnitude).FirstOrDefault(); // 탐색한 후보들의 좌표를 본인과 거리를 계산하여 가장 가까운 플레이어 순서대로 정렬 / 없다면 Vector3.zero 리턴

			// 타겟이 없을 시 리턴
			if (nearestPlayerPos == Vector3.zero)
			{
				player.Move.SetInputDirection(Vector2.zero);
				player.SetRealMove(Vector2.zero);
				next(Vector2.zero);
				return;
			}

			#endregion

			#region 회전 기본 로직

			// dir keeps the Vector3 z component; its sqrMagnitude is used below for the arrival
			// check.
			var dir = nearestPlayerPos - entityTransform.position;
			var moveDir = dir.normalized;

			#region 군집 분리

			var separationVector = CalculateSeparationVector(player);
			// 회피 벡터가 느껴지면
			if (separationVector != Vector2.zero)
			{
				// 타겟 위치의 수평 벡터 (좌우로 비키기)
				var perpendicular = Vector2.Perpendicular(moveDir) * Vector2.Dot(separationVector, Vector2.Perpendicular(moveDir));
				// 최종 방향과 Blend해줍니다. 군집보다는 타겟 방향을 0.5배 정도 더 우선시
				moveDir = ((Vector2)moveDir + perpendicular * SeparationWeight).normalized;
			}

			#endregion

			#region 라플레시아 방향 가중치

			// 1 keeps normal speed; 2 doubles it when moving away from the boss (negative dot),
			// e.g. 0.4x base becomes 0.8x.
			var weight = 1f;

			if (_rafflesiaBoss != null)
			{
				var rafflesiaDir = ((Vector2)_rafflesiaBoss.transform.position - (Vector2)entityTransform.position).normalized; // 플레이어에서 라플레시아로 향하는 벡터

				var dot = Vector2.Dot(moveDir, rafflesiaDir);
				// 라플레시아 반대 방향으로 이동할 때 속도 2배
				if (dot < 0f)
					weight = 2f;
			}

			#endregion

			#region 최종 속도, 방향 계산

			var moveVelocity = moveDir * player.Stat.MoveSpeed.Value * weight;


			// 감속 존, 목표에 도착했을 경우 목표 방향으로의 이동 자체를 금지
			if (dir.sqrMagnitude < 1f)
			{
				player.Move.SetInputDirection(Vector2.zero);
				player.SetRealMove(Vector2.zero);
				next(Vector2.zero);
				return;
			}

			#endregion

			#endregion

			player.Move.SetInputDirection(moveDir);
			player.SetRealMove(value); // value는 입력 벡터
			// 이동 방향으로 고개를 돌리기 위해서
			player.Watching.SetLookPos(moveDir);
			next(moveVelocity);
		}

		// 부드러운 군집 운동
		private static Vector2 CalculateSeparationVector(Player currentPlayer)
		{
			var separationVector = Vector2.zero;
			var position = (Vector2)currentPlayer.transform.position;
			var distOrigin = position.magnitude;

			// 원점 회피
			if (distOrigin < OriginAvoidanceRadius)
			{
				var awayFromOrigin = position.normalized;
				// 0.1f를 넣는이유 0 나누기 보완
				var strength = (OriginAvoidanceRadius / Mathf.Max(distOrigin, 0.1f) - 1f) * OriginAvoidanceWeight;
				separationVector += awayFromOrigin * strength;
			}

			// 군집 운동
			foreach (var po in PlayerManager.Players
				         .Where(x => x.Player != currentPlayer)
				         .Where(x => !x.Player.IsDead)
				         .Where(x => x.Player.LastingEffectHolder.HasEffect<MindControlEffect>())
				         .ToArray())
			{
				var distanceToOther = ((Vector2)po.transform.position - position).magnitude;

				// 거리가 충분히 멀면 넘어가기
				if (distanceToOther > SeparationRadius) continue;

				// 너무 뭉쳐있으면 무시
				if (distanceToOther < 0.1f) continue;

				// 인접 플레이어가 있으면 반대 방향으로 밀어내 충돌 방지
				separationVector += ((Vector2)currentPlayer.transform.position - (Vector2)po.transform.position).normalized * (SeparationRadius / distanceToOther - 1f);
			}

			return separationVector.normalized;
		}
	}
}
