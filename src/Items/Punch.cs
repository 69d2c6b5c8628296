/*
 * Runs a bare-handed punch weapon that alternates hands. CalculateAttackCount steps the attack
 * count 0, 1, 2, 3, 2, 3 and so on. OnEnterAttackAnimation treats count 2 as a left-hand punch and
 * any other count as a right-hand punch, each spawning a punch effect and a pooled trail from that
 * hand to the player's center. OnAttackStart then runs PlayAttackEffect to shorten the trails and
 * stop the effect, while the hit itself is a server-only arc attack. The dead-event handler,
 * subscribed between Equip and UnEquip, releases the same shared trail and effect fields.
 */
using System;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using UnityEngine;
using UnityEngine.Serialization;

namespace Items
{
	public class Punch : NetworkWeapon
	{
		public event Action OnAttackDirection;

		private static readonly LazyResource<EmptyTrail> TrailEffect = "Prefab/WeaponEffect/Empty/EmptyTrail";
		/// <summary>
		/// Hold the latest punch effect and one trail per hand, which PlayAttackEffect and
		/// OnClientDeadEvent act on later.
		/// </summary>
		private Effect _punchEffect;
		private EmptyTrail _leftTrail;
		private EmptyTrail _rightTrail;

		[FormerlySerializedAs("PunchEffect")]
		public GameObject punchEffect;

		[FormerlySerializedAs("IsTrail")] public bool isTrail = true;

		public void SetPunchEffect(GameObject nextPunchEffect)
		{
			punchEffect = nextPunchEffect;
		}

		public void PlayPunchEffect(Transform followPos)
		{
			if (!punchEffect)
			{
				return;
			}

			if (!punchEffect.gameObject)
			{
				return;
			}

			if (!followPos)
			{
				return;
			}

			_punchEffect = EffectManager.Instance.CreateEffect(punchEffect.gameObject, followPos.transform.position,
				followPos.transform.rotation);
			_punchEffect.SetTarget(followPos);
			// The x scale is the negated IsWatchingLeft.ToResult(false) value times 0.32, while y
			// and z stay at a flat 0.32.
			_punchEffect.transform.localScale = new Vector3((-Player.Watching.IsWatchingLeft.ToResult(false)), 1, 1) * 0.32f;

			// Parenting to the player's center and zeroing the local rotation keeps the effect
			// aligned with the body while SetTarget tracks the hand.
			_punchEffect.transform.SetParent(Player.Center);
			_punchEffect.transform.localRotation = Quaternion.identity;
		}

		public override void Equip()
		{
			base.Equip();
			Player.OnClientDeadEvent += OnClientDeadEvent;
		}


		public override void UnEquip()
		{
			base.UnEquip();
			Player.OnClientDeadEvent -= OnClientDeadEvent;
		}

		private async UniTaskVoid PlayAttackEffect() 
		{
			// Each wait is half the attack-speed value capped at 0.1 s, e.g. 0.5 gives min(0.1,
			// 0.25) = 0.1 and 0.1 gives 0.05.
			await UniTask.WaitForSeconds(Mathf.Min(0.1f, this.Player.Stat.AttackSpeed.Value * 0.5f));

			if (_leftTrail)
			{
				_leftTrail.SetDuration(0.25f);
			}

			if (_rightTrail)
			{
				_rightTrail.SetDuration(0.25f);
			}
			
			await UniTask.WaitForSeconds(Mathf.Min(0.1f, this.Player.Stat.AttackSpeed.Value * 0.5f));

			if (_punchEffect)
			{
				// Unparenting first leaves particles already emitted in place, and StopEmitting
				// lets them finish instead of clearing them.
				_punchEffect.transform.SetParent(null);
				_punchEffect.StopAndRelease(ParticleSystemStopBehavior.StopEmitting);
			}
		}
		public override AttackEventBuilder GetAttackEvent()
		{
			// Empty-handed punches add PunchDamage, e.g. 10 + 4 = 14, before the error-range
			// adjustment.
			var damage = Player.ItemHolder.IsHoldingItem ? Player.Stat.AttackDamage.Value :
				Player.Stat.AttackDamage.Value + Player.PlayerStat.PunchDamage.Value;
			damage = CalculateErrorRange(in damage);
			
			var attackEvent = new AttackEventBuilder(Player, damage)
				.SetKnockBackTime(Player.Stat.KnockBackTime.Value)
				.SetDirection(Vector3.right)
				.SetIsCritical(Player.IsCritical);
			
			attackEvent.SetStrength(Player.Stat.KnockBackPower.Value);
			
			return attackEvent;
		}

		private void OnClientDeadEvent(AttackEvent attackevent)
		{
			if (_leftTrail != null)
			{
				_leftTrail.Release();
			}

			if (_rightTrail != null)
			{
				_rightTrail.Release();
			}

			if (_punchEffect != null)
			{
				_punchEffect.transform.SetParent(null);
				_punchEffect.StopAndRelease(ParticleSystemStopBehavior.StopEmitting);
			}
		}

		public override void OnEnterAttackAnimation()
		{
			base.OnEnterAttackAnimation();

			// Count 2 punches with the left hand, with a trail drawn at sorting order 10. Counts 1
			// and 3 use the weapon sprite's transform, with a trail at -3, so it draws behind the
			// left one.
			if (Mathf.Approximately(Player.Attack.AttackCount, 2))
			{
				PlayPunchEffect(this.Player.WeaponHandler.HandLeft);

				if (!isTrail)
				{
					return;
				}

				// Releasing the previous trail before taking a new one from the pool keeps at most
				// one trail per hand.
				if (_leftTrail)
				{
					_leftTrail.Release();
				}

				_leftTrail = PoolManager.Get<EmptyTrail>(TrailEffect.Value, Player.CenterPos, Quaternion.identity, Player.Center);

				_leftTrail.SetStartPos(this.Player.WeaponHandler.HandLeft);
				_leftTrail.SetTarget(this.Player.Center);
				_leftTrail.SetPositionCount(3);
				_leftTrail.SetDuration(this.Player.Stat.AttackSpeed.Value * 0.5f);
				_leftTrail.SetSortingOrder(10);
			}
			else
			{
				PlayPunchEffect(this.Player.WeaponHandler.WeaponSpriteRenderer.transform);
				if (!isTrail)
				{
					return;
				}

				if (_rightTrail)
				{
					_rightTrail.Release();
				}

				_rightTrail = PoolManager.Get<EmptyTrail>(TrailEffect.Value, Player.CenterPos, Quaternion.identity, Player.Center);

				_rightTrail.SetStartPos(this.Player.WeaponHandler.WeaponSpriteRenderer.transform);
				_rightTrail.SetTarget(this.Player.Center);
				_rightTrail.SetPositionCount(3);
				_rightTrail.SetDuration(this.Player.Stat.AttackSpeed.Value * 0.5f);
				_rightTrail.SetSortingOrder(-3);
			}
		}
		public void AdditionalAttack(float angle)
		{
			PlayerAttack.ArcAttack.Attack(angle);
		}

		public override void OnAttackStart()
		{
			PlayAttackEffect().Forget();
			
			// The effect timing runs on every instance, but damage and OnAttackDirection only on
			// the server.
			if (!Mirror.NetworkServer.active)
			{
				return;
			}

			PlayerAttack.ArcAttack.Attack(0);
			OnAttackDirection?.Invoke();
		}

		public override void CalculateAttackCount()
		{
			if (Player.Attack?.AttackCount == 0)
			{
				Player.Attack.AttackCount = 1;
				return;
			}

			if (Player.Attack.AttackCount + 1 > 3)
			{
				Player.Attack.AttackCount = 2;
				return;
			}
			
			Player.Attack.AttackCount++;
		}
		public override bool Weaved() => true;
	}
}
