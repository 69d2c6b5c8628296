/*
 * Drives the AI player while combat mode is on. Whenever no action is running, it first looks for
 * a nearby weapon to pick up or walk to, then for a target to orbit and attack, and otherwise goes
 * idle. The three action objects are reused and re-initialized for each choice. While orbiting, a
 * timer rechecks for a weapon every 1.5 seconds. A subscription made in OnEnter and released in
 * OnExit completes the behavior once combat mode switches off.
 */
using System;
using System.Collections.Generic;
using Core.Item;
using Core.Item.ItemEventBehaviour;
using Core.Player;
using Core.System;
using Data;
using Data.Weapons;
using R3;
using UnityEngine;
using ZLinq;

namespace AI.PlayerControllerState
{
	public class CombatBehavior : BaseAIBehavior
	{
		/// <summary>
		/// Ids in this set qualify as pickups even without a weapon flag or weapon event. They rank
		/// with melee weapons when an aggressive player chooses. Once one is held, no further
		/// weapon search happens.
		/// </summary>
		private static readonly HashSet<string> ImportantItemIds = new HashSet<string>
		{
			"Item_Consent",
			"Item_Plug",
			"Item_Lighter",
			"Item_Torch",
		};

		/// <summary>
		/// FindCombatTarget skips entities with these data ids, whatever their type.
		/// </summary>
		private static readonly HashSet<string> IgnoredEntityIds = new HashSet<string>
		{
			"Entity_ItemHolder_157",
			"Entity_InvisibleChain_169",
			"Entity_KingEaterManager_212",
			"Entity_Eater_183",
			"Entity_Dice_197",
		};

		private Vector3 _startPosition;
		/// <summary>
		/// Counts down only while the orbit action runs and is set to 1.5 seconds after each check.
		/// It is not reset when a new orbit starts, so the first check on a new target can come
		/// early.
		/// </summary>
		private float _weaponCheckTimer;
		private IDisposable _combatModeSubscription;

		private readonly AttackOrbitAction _orbitAction = new AttackOrbitAction();
		private readonly MoveToEntityAction _moveToEntityAction = new MoveToEntityAction();
		private readonly PickupItemAction _pickupItemAction = new PickupItemAction();

		/// <summary>
		/// In aggressive mode the search range is infinite, which the search methods turn into
		/// float.MaxValue. Otherwise searches reach 5 units.
		/// </summary>
		public CombatBehavior(bool isAggressive)
			: base(isAggressive ? float.PositiveInfinity : 5f, isAggressive) { }

		// ============================================================
		// Lifecycle
		// ============================================================

		public override void OnEnter(AIPlayerController controller)
		{
			base.OnEnter(controller);
			_startPosition = controller.PlayerController.Player.transform.position;

			// 🆕 CombatMode가 꺼지면 즉시 완료 → 다음 상태로 전환
			_combatModeSubscription = MonoSingleton<GameStateManager>.Instance.IsCombatMode
				.Skip(1)
				.Subscribe(isCombat =>
				{
					// Skip(1) drops the first notification, so only a later switch to false ends
					// the behavior. A switch to true is ignored.
					if (!isCombat) ForceComplete();
				});
		}

		public override void OnExit()
		{
			// Releasing the subscription here keeps ForceComplete from firing after exit. Clearing
			// the field makes a repeated OnExit harmless.
			_combatModeSubscription?.Dispose();
			_combatModeSubscription = null;
			base.OnExit();
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			if (CurrentAction == null || CurrentAction.IsFinished)
			{
				DetermineNextAction();
				return;
			}

			// Weapon rechecks run only during orbiting, so walking to or picking up a weapon is
			// never interrupted.
			if (CurrentAction != _orbitAction) return;

			_weaponCheckTimer -= Time.deltaTime;
			if (_weaponCheckTimer > 0f) return;
			_weaponCheckTimer = 1.5f;

			Player player = Controller.PlayerController.Player;
			// A hit restarts the choice. Because weapons outrank targets in DetermineNextAction,
			// the orbit gives way to a move or a pickup.
			Item bestWeapon = FindPreferredWeapon(player.transform.position, SearchRange, player);
			if (bestWeapon != null)
				DetermineNextAction();
		}

		// ============================================================
		// Action 선택
		// ============================================================

		private void DetermineNextAction()
		{
			Player player = Controller.PlayerController.Player;
			Vector3 playerPos = player.transform.position;
			float searchRadius = SearchRange;
			Vector3 center = playerPos;

			Item weapon = FindPreferredWeapon(center, searchRadius, player);
			if (weapon != null)
			{
				// Distance uses x and y only. Within 1.5 units the item is picked up directly;
				// farther away the player walks until it is 1.5 units from the item.
				if (Vector2.Distance(playerPos, weapon.transform.position) <= 1.5f)
				{
					_pickupItemAction.Initialize(weapon);
					ChangeAction(_pickupItemAction);
				}
				else
				{
					_moveToEntityAction.Initialize(weapon.transform, 1.5f, true);
					ChangeAction(_moveToEntityAction);
				}
				return;
			}

			LivingEntity target = FindCombatTarget(center, searchRadius);
			if (target != null)
			{
				_orbitAction.Initialize(target);
				ChangeAction(_orbitAction);
				return;
			}

			// With nothing found, the action is cleared, so the next OnUpdate searches again.
			ChangeAction(null);
		}

		// 🆕 중요 아이템 여부 체크 — 공격성/무기타입 필터 무시하고 항상 우선
		private bool IsImportantItem(string id) => ImportantItemIds.Contains(id);

		// ============================================================
		// 🔧 무기 탐색 (방침 적용)
		// ============================================================
		private Item FindPreferredWeapon(Vector3 center, float radius, Player player)
		{
			// 이미 중요 아이템을 들고 있으면 더 이상 주울 필요 없음
			if (player.ItemHolder.IsHoldingItem)
			{
				// Holding a weapon or an important item ends the search with null, so the AI never
				// swaps it for another.
				if (player.WeaponHandler.IsWeapon || IsImportantItem(player.ItemHolder.HoldingItem.id))
					return null;
			}

			// Both running minimums start at the squared radius, so nothing beyond the radius can
			// be chosen.
			float rSq = float.IsPositiveInfinity(radius) ? float.MaxValue : radius * radius;
			Item bestWeapon = null;
			Item fallbackWeapon = null;
			float bestDist = rSq;
			float fallbackDist = rSq;

			foreach (Item item in ItemManager.Items)
			{
				if (item == null || !item.gameObject.activeInHierarchy) continue;
				if (!item.IsCanPickUp || !item.IsGrounded) continue;
				if (!item.Type.HasFlagNonAlloc(Data.ItemType.Weapon) && !IsImportantItem(item.id))
					continue;

				float dSq = (item.transform.position - center).sqrMagnitude;

				WeaponItemEvent wEvent = item.EventBehaviour as WeaponItemEvent;
				bool isImportant = IsImportantItem(item.id);

				if (wEvent == null && !isImportant)
					continue;

				WeaponType wType = wEvent != null ? wEvent.Weapon.Data.Type : default;

				bool isProjectile = wType.HasAnyFlag(WeaponType.Projectile);
				bool isMeleeHeavy = wType.HasAnyFlag(WeaponType.Melee | WeaponType.Mace) || isImportant;

				// Aggressive players prefer melee weapons, maces or important items, while passive
				// ones prefer projectile weapons. Anything else is only a fallback. Example: for
				// an aggressive player, a mace at dSq 16 and a bow at dSq 4 gives the mace, since
				// any preferred item beats every fallback regardless of distance.
				bool preferred = IsAggressive ? isMeleeHeavy : isProjectile;

				if (preferred)
				{
					if (dSq < bestDist)
					{
						bestDist = dSq;
						bestWeapon = item;
					}
				}
				else
				{
					if (dSq < fallbackDist)
					{
						fallbackDist = dSq;
						fallbackWeapon = item;
					}
				}
			}

			return bestWeapon ?? fallbackWeapon;
		}

		// ============================================================
		// 타겟 타입 판별
		// ============================================================

		// 전투 타겟 탐색
		private LivingEntity FindCombatTarget(Vector3 center, float radius)
		{
			var list = MonoSingleton<EntityManager>.Instance.LivingEntities;
			LivingEntity bestMob = null;
			LivingEntity bestFallback = null;
			// Enemies and other entities keep separate nearest distances. In the final return, any
			// enemy in range wins over every non-enemy.
			float bestDist = float.IsPositiveInfinity(radius) ? float.MaxValue : radius * radius;
			float bestFallbackDist = float.IsPositiveInfinity(radius) ? float.MaxValue : radius * radius;

			foreach (LivingEntity entity in list.AsValueEnumerable())
			{
				if (entity == null || !entity.gameObject.activeInHierarchy) continue;
				if (entity.IsDead) continue;
				if (Controller != null && !Controller.PlayerController.Player.CanAttack(entity))
					continue;

				if (!WorldBound.IsIn(entity.transform.position, 2))
					continue;

				// 무시 리스트 체크
				if (IgnoredEntityIds.Contains(entity.Data.Id))
					continue;

				float dSq = (entity.transform.position - center).sqrMagnitude;

				// 살아있는 몬스터 → 최우선 타겟
				if (entity.EntityType.HasAnyFlag(EntityType.Enemy))
				{
					if (dSq > radius * radius) continue;
					if (dSq >= bestDist) continue;

					bestMob = entity;
					bestDist = dSq;
				}
				else
				{
					// Ore & 아이템 & Polisher
					if (!entity.EntityType.HasFlagNonAlloc(EntityType.Ore))
					{
						// Non-ore entities that carry an Item with the Explosive or Potion flag
						// are never targeted. Ore entities skip this check.
						Item item = entity.GetComponent<Item>();

						// Item_Dynamite / Item_Bomb 폭발성 제외
						if (item != null && item.Data.Type.HasFlagNonAlloc(Data.ItemType.Explosive))
							continue;
						// Item_EnchantmentPotion 포션류 제외
						if (item != null && item.Data.Type.HasFlagNonAlloc(Data.ItemType.Potion))
							continue;
					}

					if (dSq > radius * radius) continue;
					if (dSq >= bestFallbackDist) continue;

					bestFallback = entity;
					bestFallbackDist = dSq;
				}
			}

			// 전투 타겟은 Ore 류보다 항상 우선
			return bestMob ?? bestFallback;
		}

		// ============================================================
		// 디버그
		// ============================================================

		public override void OnDrawGizmos()
		{
			base.OnDrawGizmos();
		}
	}
}
