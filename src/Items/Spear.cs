/*
 * Runs a spear weapon that, on equip, hangs a pooled rope on the player's shell transform and
 * keeps one hologram rope per hologram hand controller through the direction callbacks.
 * ChangeAnimator measures the time between the first two DoAttack events of the "SpearAttack 2"
 * clip. RunAttackAnimation uses that gap, scaled by attack speed, to space two sounds on the
 * second attack. Hits are server-only arc attacks, and UnEquip returns the main rope and every
 * hologram rope to the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using UnityEngine;

namespace Items
{
	public class Spear : NetworkWeapon, IAddableDirectionWeapon
	{
		public event Action OnAttackDirection;
		
		/// <summary>
		/// Stays -1 when ChangeAnimator does not find the clip.
		/// </summary>
		private float _spearAnimationGap = -1;
		private readonly LazyResource<GameObject> _spearRope = new LazyResource<GameObject>("Prefab/SpearRope");
		private readonly LazyResource<GameObject> _hologramSpearRope = new LazyResource<GameObject>("Prefab/HologramSpearRope");
		private GameObject _rope;
		private List<HologramSpearInfo> _hologramSpearRopes = new List<HologramSpearInfo>();

		public override void ChangeAnimator()
		{
			base.ChangeAnimator();
			
			AnimationClip targetClip = PlayerAttack.playerAnimation.handAnimator.runtimeAnimatorController.animationClips.FirstOrDefault(clip => clip.name == "SpearAttack 2");
			if (targetClip == null)
			{
				return;
			}
			
			var attackEvents = targetClip.events.Where(
				evt => evt.functionName == "DoAttack").ToArray();
			
			// Needs at least two DoAttack events, or the index access throws. Events at 0.2 and
			// 0.45 give a gap of 0.25.
			_spearAnimationGap = attackEvents[1].time - attackEvents[0].time;
		}
		public override void OnEnterAttackAnimation()
		{
			// Count 1 plays one sound, count 2 plays two, and other counts play none.
			switch ((int)PlayerAttack.AttackCount)
			{
				case 1:
					PlayWeaponSound(SoundEnum.None);
					break;
				case 2:
					RunAttackAnimation().Forget();
					break;
			}
		}
		private async UniTask RunAttackAnimation()
		{
			PlayWeaponSound(SoundEnum.None);
			// A 0.25 gap at attack speed 1.25 waits 0.2 s.
			await UniTask.WaitForSeconds(_spearAnimationGap / Player.Stat.AttackSpeed.Value);
			PlayWeaponSound(SoundEnum.None);
		}
		public override void OnLocalAttackButtonDown()
		{
		}

		public override void OnAttackStart()
		{
			if (!Mirror.NetworkServer.active)
			{
				return;
			}
			
			PlayerAttack.ArcAttack.Attack(0);
			OnAttackDirection?.Invoke();
		}

		public void AdditionalAttack(float angle)
		{
			PlayerAttack.ArcAttack.Attack(angle);
		}

		public override void Equip()
		{
			base.Equip();
			CrateRope();
			// The rope created just above is a child of shellTransform, so it moves with this
			// fixed offset.
			PlayerAttack.shellTransform.localPosition = new Vector3(-0.061f, 0.609f, 0);
		}

		public override void UnEquip()
		{
			base.UnEquip();
			DestroyRope();
		}

		public override void OnWeaponSpriteRenderingOrNot(bool isRendering)
		{
			base.OnWeaponSpriteRenderingOrNot(isRendering);
			// Assumes Equip has already created _rope.
			_rope.SetActive(isRendering);
		}

		private void CrateRope()
		{
			_rope = PoolManager.Get<GameObject>(_spearRope.Value, PlayerAttack.shellTransform);
			// The rope copies the weapon's aura and material state so it looks like the spear.
			_rope.GetComponent<SpriteAuraCopier>().SetTargetAura(Player.WeaponEffectHandler.WeaponSpriteAura);
			_rope.GetComponent<WeaponMaterialStateCopier>().SetTargetWeaponHandler(this.Player.WeaponHandler);
		}

		private void DestroyRope()
		{
			if (_rope != null)
			{
				PoolManager.Release(_rope);
				_rope = null;
			}

			foreach (var hologramRope in _hologramSpearRopes)
			{
				PoolManager.Release(hologramRope.HologramRope.gameObject);
			}
			
			_hologramSpearRopes.Clear();
		}

		public void OnAddDirection(HologramHandController hologramHandController)
		{
			// Without a main rope, existing hologram ropes are dropped instead of adding another.
			if (_rope == null)
			{
				if (_hologramSpearRopes.Count > 0)
				{
					foreach (var hologramRope in _hologramSpearRopes)
					{
						PoolManager.Release(hologramRope.HologramRope.gameObject);
					}
					_hologramSpearRopes.Clear();
				}
				return;
			}
			
			// Duplicate controllers are ignored. A new copy starts with the main rope's active
			// state.
			if (_hologramSpearRopes.Any(h => h.HandController == hologramHandController) == false)
			{
				var ropeCopy = PoolManager.Get<GameObject>(_hologramSpearRope.Value, hologramHandController.SellTransform);
				_hologramSpearRopes.Add(new HologramSpearInfo()
				{
					HandController = hologramHandController,
					HologramRope = ropeCopy,
				});

				ropeCopy.gameObject.SetActive(_rope.gameObject.activeSelf);
			}
		}
		
		public void OnRemoveDirection(HologramHandController hologramHandController)
		{
			var index = _hologramSpearRopes.FindIndex(h => h.HandController == hologramHandController);
			// FindIndex returns -1 for an unknown controller, which is then ignored.
			if (index >= 0 && index < _hologramSpearRopes.Count)
			{
				PoolManager.Release(_hologramSpearRopes[index].HologramRope.gameObject);
				_hologramSpearRopes.RemoveAt(index);
			}
		}
		
		private struct HologramSpearInfo
		{
			public HologramHandController HandController;
			public GameObject HologramRope;
		}
		public override bool Weaved() => true;
	}
}
