/*
 * Drives the AI player's gathering. Whenever no action is running, it picks one in priority order:
 * deliver a held resource to a collector, then pick up or walk to the nearest loose resource item,
 * then a dropped ore item, then attack or approach an ore entity, and otherwise go idle. Each
 * choice re-initializes one of four reused action objects. While active, it listens to Daddy's
 * pickups; a resource picked up by Daddy clears the current action, so the next update chooses
 * again. The range function built in OnEnter lets the move toward ore follow the weapon currently
 * held.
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
	public class GatheringBehavior : BaseAIBehavior
	{
		/// <summary>
		/// FindNearestResourceItem never chooses these data ids, even when they carry the Resource
		/// flag. The repeated entry is simply absorbed by the set.
		/// </summary>
		private static readonly HashSet<string> IgnoredItemIds = new HashSet<string>
		{
			// Box
			"Item_Store",
			"Item_Ore",
			"Item_Barrel",
			"Item_MetalBarrel",
			"Item_Dynamite",
			"Item_Bomb",
			"Item_Tower",
			"Item_PiggyBank",
			"Item_Nexus",
			"Item_EnemyBomb",
			"Item_Chest",
			"Item_FlameBomb",

			// 항아리/병 (Potion)
			"Item_HoneyBottle",

			// 성물/비석 등 (Potion)
			"Item_CurseObelisk",

			// Door
			"Item_Door",
			"Item_IgnitedBomb",
			"Item_TreasureDoor",
			"Item_HellDoor",
			"Item_HavenDoor",

			// 기타 아이템
			"Item_Angel",
			"Item_Devil",
			"Item_TraitAngel",

			// 정밀화
			"Item_MaceHead",
			"Item_FistMuzzle",

			// 기타 (Test 타입 등)
			"Item_Rock",
			"Item_HealFountain",
			"Item_EventRouletteStatue",
			"Item_DevilRouletteStatue",
			"Item_RafflesiaTooth",
			"Item_SnakeRock",
			"Item_WallmanBossSpawner",
			"Item_StigmaRouletteStatue",
			"Item_RafflesiaTooth",
			"Item_IronBall",
			"Item_TrianglePrism",
			"Item_SquarePrism",
			"Item_HexagonPrism",
			"Item_MiniMoldyMace",
		};

		/// <summary>
		/// Returns half the current weapon's attack range, or 1 with no weapon (2 × 0.5). It is
		/// evaluated on every call, so a weapon change during a move takes effect.
		/// </summary>
		private Func<float> _weaponRangeFunc;

		// 재사용 Action 인스턴스
		private readonly PutResourceAction _putResourceAction =
			new PutResourceAction();

		private readonly PickupItemAction _pickupItemAction =
			new PickupItemAction();

		private readonly MoveToEntityAction _moveToEntityAction =
			new MoveToEntityAction();

		private readonly AttackOrbitAction _attackAction =
			new AttackOrbitAction();

		/// <summary>
		/// The search range is fixed at 5 units in both modes; the flag only reaches the base
		/// class.
		/// </summary>
		public GatheringBehavior(bool isAggressive)
			: base(searchRange: 5f, isAggressive: isAggressive) { }

		// ============================================================
		// Lifecycle
		// ============================================================

		public override void OnEnter(AIPlayerController controller)
		{
			base.OnEnter(controller);
			// Built before the Daddy null check, so TryMineOre always has a function to pass to
			// the move action.
			_weaponRangeFunc = () =>
				(Controller.PlayerController.Player.WeaponHandler.CurrentWeapon?.Data.Stat.AttackRange ?? 2f) *
				0.5f; // 공격범위를 다 도달해야해서 0.5f

			// null 체크
			if (PlayerManager.Daddy == null) return;

			// Removing the handler before adding it keeps a repeated OnEnter from registering it
			// twice.
			PlayerManager.Daddy.ItemHolder.OnPickupEvent -= OnDaddyPickup;
			PlayerManager.Daddy.ItemHolder.OnPickupEvent += OnDaddyPickup;
		}

		public override void OnExit()
		{
			base.OnExit();

			// 이벤트 해제
			if (PlayerManager.Daddy != null)
				PlayerManager.Daddy.ItemHolder.OnPickupEvent -= OnDaddyPickup;
		}

		private void OnDaddyPickup(object sender, ItemEventArgs e)
		{
			// Only resource pickups by Daddy matter. Clearing the action makes the next OnUpdate
			// re-choose from what is still on the ground.
			if (e.Item != null && e.Item.Type.HasFlagNonAlloc(Data.ItemType.Resource))
				ChangeAction(null);
		}

		public override void OnUpdate()
		{
			base.OnUpdate();

			if (CurrentAction == null || CurrentAction.IsFinished)
				DetermineNextAction();
		}

		// ============================================================
		// Action 선택: 3단계 우선순위
		// ============================================================

		private void DetermineNextAction()
		{
			Player player = Controller.PlayerController.Player;
			Vector3 playerPos = player.transform.position;
			float searchRadius = SearchRange; 

			// ── 1순위: 리소스 아이템 들고Put 또는 수집 ──
			if (player.ItemHolder.IsHoldingItem &&
			    player.ItemHolder.HoldingItem?.Type.HasFlagNonAlloc(Data.ItemType.Resource) == true)
			{
				// With no collector for the held id, the action is cleared and the item stays
				// held. The same check then repeats on every update.
				ItemDetector.ItemCollector collector = PutResourceState.AvailableItemCollector(player.ItemHolder.HoldingItem.Data.Id);
				if (collector == null)
				{
					ChangeAction(null);
					return;
				}

				_putResourceAction.Initialize(collector, float.MaxValue);
				ChangeAction(_putResourceAction);
				return;
			}


			// ── 1순위: 리소스 아이템 수집 ──
			if (TryGatherResource(playerPos, searchRadius)) return;

			// ── 2순위: 바닥 광석 아이템 직접 수집 ──
			if (TryPickupDroppedOre(playerPos, searchRadius)) return;

			// ── 3순위: 광석 Entity 타격 → ItemHolder에 획득 ──
			//   광맥(Ore Entity)을 공격해서 OreItem을 업어가는 행동
			if (TryMineOre(player, playerPos, searchRadius)) return;

			ChangeAction(null);
		}

		private bool TryGatherResource(Vector3 playerPos, float searchRadius)
		{
			Item resourceItem = FindNearestResourceItem(playerPos, searchRadius);
			if (resourceItem == null) return false;

			if (Vector2.Distance(playerPos, resourceItem.transform.position) <= 1.5f)
			{
				_pickupItemAction.Initialize(resourceItem);
				ChangeAction(_pickupItemAction);
			}
			else
			{
				_moveToEntityAction.Initialize(resourceItem.transform, 1.5f, false);
				ChangeAction(_moveToEntityAction);
			}

			return true;
		}

		// ── 2순위 수집: ItemManager에서 바닥의 OreItem ──
		private bool TryPickupDroppedOre(Vector3 playerPos, float searchRadius)
		{
			// Dropped ore is sought only when some collector accepts Item_OreItem.
			if(!PutResourceState.AvailableItemCollector("Item_OreItem"))
				return false;
			
			Item nearestOre = null;
			float nearestDistSq = float.IsPositiveInfinity(searchRadius)
				? float.MaxValue
				: searchRadius * searchRadius;

			foreach (Item item in ItemManager.Items)
			{
				if (item == null || !item.gameObject.activeInHierarchy) continue;
				if (!item.IsCanPickUp || !item.IsGrounded) continue;

				if (item.Data.Id != "Item_OreItem") continue;

				float distSq = (item.transform.position - playerPos).sqrMagnitude;
				// The comparison uses > rather than >=, so an item at exactly the radius
				// qualifies, and on equal distance the later item in the list wins.
				if (distSq > nearestDistSq) continue;

				nearestOre = item;
				nearestDistSq = distSq;
			}

			if (nearestOre == null) return false;

			if (Vector2.Distance(playerPos, nearestOre.transform.position) <= 1.5f)
			{
				_pickupItemAction.Initialize(nearestOre);
				ChangeAction(_pickupItemAction);
			}
			else
			{
				_moveToEntityAction.Initialize(nearestOre.transform, 1.5f, false);
				ChangeAction(_moveToEntityAction);
			}

			return true;
		}

		// ── 3순위: 광맥 Entity 타격 ──
		private bool TryMineOre(Player player, Vector3 playerPos, float searchRadius)
		{
			LivingEntity oreEntity = FindNearestOre(playerPos, searchRadius);
			if (oreEntity == null) return false;
			// Example: a weapon with range 3 gives 1.5, so the ore is attacked within 1.8 units.
			// With no weapon, the limit is 1 + 0.3 = 1.3 units.
			float attackRange = (player.WeaponHandler.CurrentWeapon?.Data.Stat.AttackRange ?? 2f) * 0.5f; // 공격범위를 다 도달해야해서 0.5f

			// 공격 사거리 안이면 → Attack, 아니면 → MoveTo
			if (Vector2.Distance(playerPos, oreEntity.transform.position) <= attackRange + 0.3f)
			{
				_attackAction.Initialize(oreEntity);
				ChangeAction(_attackAction);
			}
			else
			{
				// The move gets the range function instead of a fixed number, so its stop distance
				// follows whichever weapon is held at each moment.
				_moveToEntityAction.Initialize(oreEntity.transform, _weaponRangeFunc, false);
				ChangeAction(_moveToEntityAction);
			}

			return true;
		}

		// ============================================================
		// 탐색 함수
		// ============================================================

		// 리소스 아이템 탐색
		private Item FindNearestResourceItem(Vector3 center, float radius)
		{
			Item nearest = null;
			float nearestDistSq = float.IsPositiveInfinity(radius)
				? float.MaxValue
				: radius * radius;
			// The player is read once for the potion rule below. With max health 100, potion items
			// are ignored from 90 health upward.
			Player player = this.Controller.PlayerController.Player;
			foreach (Item item in ItemManager.Items)
			{
				if (item == null || !item.gameObject.activeInHierarchy) continue;
				if (!item.IsCanPickUp || !item.IsGrounded) continue;

				// Resource 타입만
				if (!item.Type.HasFlagNonAlloc(Data.ItemType.Resource)) continue;

				// Player(Lin) / Box(Store,Ore...)
				if (item.Type.HasFlagNonAlloc(Data.ItemType.Player) || item.Type.HasFlagNonAlloc(Data.ItemType.Box))
					continue;

				// 무시 리스트
				if (IgnoredItemIds.Contains(item.Data.Id)) continue;
				
				// 90퍼 이상이면 LifeUp(포션) 아이템은 주울 필요가 없음
				if ((item.Type.HasFlagNonAlloc(Data.ItemType.Potion) &&
				     player.Health >= player.Stat.MaxHealth.Value * 0.9f)) continue;
				
				float distSq = (item.transform.position - center).sqrMagnitude;
				if (distSq > nearestDistSq) continue;
				// This check runs after the distance test. Items whose previous holder was an
				// AI-controlled player are skipped.
				if (item.PrevHolder != null)
				{
					if (item.PrevHolder.CurrentEntity is Player { IsAI: true })
						continue;
				}

				nearest = item;
				nearestDistSq = distSq;
			}

			return nearest;
		}

		// 최근접 광맥 Entity 탐색
		private LivingEntity FindNearestOre(Vector3 center, float radius)
		{
			var list = MonoSingleton<EntityManager>.Instance.GetEntitiesByType(EntityType.Ore);
			LivingEntity nearest = null;
			float nearestDistSq = float.IsPositiveInfinity(radius)
				? float.MaxValue
				: radius * radius;
			// Returns null without searching while a ProjectileWeapon is held or no collector
			// accepts Item_OreItem.
			Player player = this.Controller.PlayerController.Player;
			
			// 대포나 폭발계 무기가 들려있을 때는 광석을 주울 필요가 없음
			if (player.WeaponHandler.CurrentWeapon is ProjectileWeapon ||
			    !PutResourceState.AvailableItemCollector("Item_OreItem"))
				return null;
			foreach (Entity entity in list.AsValueEnumerable())
			{
				if (entity == null || !entity.gameObject.activeInHierarchy) continue;
				// Candidates must be living, not dead, inside WorldBound, have data id
				// Entity_Ore_17, and be attackable by the player.
				if (entity is not LivingEntity living) continue;
				if (living.IsDead) continue;

				if (!WorldBound.IsIn(entity.transform.position, 2))
					continue;

				// 광석만
				if (entity.Data.Id != "Entity_Ore_17") continue;
				
				if (!player.CanAttack(entity)) continue;

				float distSq = (entity.transform.position - center).sqrMagnitude;
				// Same tie rule as the item searches: an entity at exactly the radius qualifies,
				// and on equal distance the later entity wins.
				if (distSq > nearestDistSq) continue;

				nearest = living;
				nearestDistSq = distSq;
			}

			if (nearest != null && Vector2.SqrMagnitude(nearest.transform.position - center) > SearchRange)
				return null;

			return nearest;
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
