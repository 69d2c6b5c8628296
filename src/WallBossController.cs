/*
 * Runs one wall-push round of the wall boss fight. A round picks a wall layout and a
 * pressure-plate pattern, spawns the wall, the pushers, the plates and a chain for each plate, and
 * then moves the wall from the start point to the end point over a computed duration. If every
 * plate checks true before time runs out, the round completes: the pushers are thrown, stunned and
 * damaged. Otherwise each player is damaged and stunned, and the round fails. StopPush tears the
 * round down, and one cancellation token shared across the round makes a new push or a stop end
 * the previous loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Data;
using DG.Tweening;
using CyvaVan.Data;
using LastingEffects;
using Mirror;
using UnityEngine;

public class WallBossController : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn {
	public event Action OnMissionFail;
	public event Action OnMissionComplete;
	public event Action<WallBossWall> OnWallPushStart;
	public event Action<WallBossWall> OnWallPushEnd;
	public event Action<float> OnWallMoveSpeedChanged;

	[SerializeField] private Transform _wallStartTransform;
	[SerializeField] private Transform _wallEndTransform;

	[SerializeField] private WallBossWall _wallPrefab;
	[SerializeField] private WallBossWall _bossWallPrefab;
	[SerializeField] private Animator _floorAnimator;

	/// <summary>
	/// A durationRatio of 1 doubles the plate pattern's base duration at the default of 2; a ratio
	/// of 0 keeps the base duration.
	/// </summary>
	[SerializeField] private float _maxWallPushDurationMultiplier = 2f;
	[SerializeField] private float _monsterStunDuration = 3f;

	[SerializeField] private WallBossChainController _wallBossChainControllerPrefab;

	[SerializeField] private float _stopPushAndWaitDuration = 4f;

	[SerializeField] private float _bossAttackDurationMultiplier = 0.75f;

	/// <summary>
	/// Filled once in Awake from child components and never changed afterwards.
	/// </summary>
	private List<WallInfoBehaviour> _wallInfoBehaviours = new List<WallInfoBehaviour>();
	private List<PressurePlateInfoBehaviour> _pressurePlateInfoBehaviours = new List<PressurePlateInfoBehaviour>();

	private List<WallPusher> _wallPushers = new List<WallPusher>();
	private List<PressurePlate> _pressurePlates = new List<PressurePlate>();

	/// <summary>
	/// Remembered so the next pick can avoid repeating the same pattern.
	/// </summary>
	private PressurePlateInfoBehaviour _lastPressurePlateInfoBehaviour;

	private WallBossWall _wallBossWall;

	private AttackEvent _currentAttackEvent;

	/// <summary>
	/// Shared by the wait loop, the push loop and StopPush; each new push cancels the previous
	/// token.
	/// </summary>
	private CancellationTokenSource _wallCancellationTokenSource;

	public float CurrentMoveSpeed = 0f;
	public Vector2 WallEndPosition => _wallEndTransform.position;
	public float StopPushAndWaitDuration => _stopPushAndWaitDuration;
	
	public WallBoss WallBoss;

	private void Awake() {
		if (_wallBossChainControllerPrefab == null) {
			Debug.LogError("_wallBossChainControllerPrefab is null!");
		}

		_wallInfoBehaviours.AddRange(GetComponentsInChildren<WallInfoBehaviour>());
		_pressurePlateInfoBehaviours.AddRange(GetComponentsInChildren<PressurePlateInfoBehaviour>());
	}

	/// <summary>
	/// For the boss wall this returns the first layout marked as a boss wall, or null if none is
	/// marked; otherwise it picks at random among the layouts that are not boss walls.
	/// </summary>
	private WallInfoBehaviour GetWallInfoBehaviour(bool isBossWall = false) {
		if (isBossWall) {
			foreach (WallInfoBehaviour wallInfoBehaviour in _wallInfoBehaviours) {
				if (wallInfoBehaviour.IsBossWall) {
					return wallInfoBehaviour;
				}
			}

			return null;
		}

		List<WallInfoBehaviour> behaviours = new List<WallInfoBehaviour>();
		foreach (WallInfoBehaviour wallInfoBehaviour in _wallInfoBehaviours) {
			if (!wallInfoBehaviour.IsBossWall) {
				behaviours.Add(wallInfoBehaviour);
			}
		}

		return behaviours.RandomPick();
	}

	private PressurePlateInfoBehaviour GetPressurePlateInfoBehaviour(float healthRatio = 1f, bool isAwaken = false) {
		List<PressurePlateInfoBehaviour> candidates = new List<PressurePlateInfoBehaviour>();
		candidates.AddRange(_pressurePlateInfoBehaviours);
		// Both range bounds are inclusive: a ratio equal to MinHealthRatio or MaxHealthRatio stays
		// in the list.
		candidates.RemoveAll(pp => healthRatio < pp.MinHealthRatio || healthRatio > pp.MaxHealthRatio);
		candidates.RemoveAll(pp => pp.IsAwakenPattern);
		if (isAwaken) {
			// In the awaken case the list is replaced by every awaken pattern, and the
			// health-ratio filter no longer applies.
			candidates = _pressurePlateInfoBehaviours.FindAll(pp => pp.IsAwakenPattern);
		}

		// The last pattern is dropped only when another candidate remains, so a single candidate
		// can repeat.
		if (_lastPressurePlateInfoBehaviour != null && candidates.Count > 1) {
			candidates.Remove(_lastPressurePlateInfoBehaviour);
		}

		PressurePlateInfoBehaviour result = candidates.RandomPick();
		if (result != null) {
			_lastPressurePlateInfoBehaviour = result;
			return result;
		}

		// Falls back to the first pattern in the full list when the pick gives null.
		return _pressurePlateInfoBehaviours.First();
	}

	public void StartWallPush(AttackEvent attackEvent, float durationRatio = 1f, bool isBossPush = false, float healthRatio = 1f, bool isAwaken = false) {
		WallPushAsync(attackEvent, durationRatio, isBossPush, healthRatio, isAwaken).Forget();
	}

	public void ThrowBoss(BossBase bossBase) {
		// 0.7 places the landing point 70% of the way from the wall start toward the wall end.
		Vector2 position = Vector2.Lerp(_wallStartTransform.position, _wallEndTransform.position, 0.7f);
		ThrowBossAsync(bossBase, position).Forget();
	}

	private async UniTask ThrowBossAsync(BossBase bossBase, Vector2 throwPoint) {
		await UniTask.WaitForSeconds(0.4f);
		await bossBase.transform.DOMove(throwPoint, 1.8f).SetEase(Ease.InOutQuad);
	}

	private void ThrowEntity(LivingEntity livingEntity, Vector2 throwPoint) {
		// Keeps the entity's x and sends it to the throw point's y.
		livingEntity.ThrowToPoint(new Vector3(livingEntity.transform.position.x, throwPoint.y), 0.3f, 6f, false);
	}

	/// <summary>
	/// Uses only the first layout's width, minus the margin on both sides; for example, width 10
	/// and margin 1 give 8. Returns 0 when there is no layout or the width is NaN.
	/// </summary>
	public float GetWallWide(float margin) {
		if (_wallInfoBehaviours.Count == 0) {
			Debug.LogError("WallInfoBehaviours is empty!");
			return 0f;
		}

		WallInfoBehaviour wallInfoBehaviour = _wallInfoBehaviours[0];
		if (float.IsNaN(wallInfoBehaviour.WallWidth)) {
			Debug.LogError("WallWidth is NaN!");
			return 0f;
		}

		return wallInfoBehaviour.WallWidth - margin * 2;
	}

	public Vector2 GetWallCenterPosition(float yRatio = 0.5f) {
		// Clamped so the point stays between the start (0) and the end (1).
		yRatio = Mathf.Clamp01(yRatio);
		return Vector2.Lerp(_wallStartTransform.position, _wallEndTransform.position, yRatio);
	}

	private async UniTask WallPushAsync(AttackEvent attackEvent, float durationRatio = 1f, bool isBossPush = false, float healthRatio = 1f, bool isAwaken = false) {
		WallInfoBehaviour wallInfo = GetWallInfoBehaviour(isBossPush);
		if (wallInfo == null) {
			return;
		}

		PressurePlateInfoBehaviour pressurePlateInfo = GetPressurePlateInfoBehaviour(healthRatio, isAwaken);
		if (pressurePlateInfo == null) {
			return;
		}

		// The wall is parented to this controller; if any of the three lookups fails, the round
		// ends before any event is raised.
		_wallBossWall = NetworkPoolManager.Get(isBossPush ? _bossWallPrefab : _wallPrefab, transform);
		if (_wallBossWall == null) {
			return;
		}

		OnWallPushStart?.Invoke(_wallBossWall);

		_wallPushers.Clear();
		_currentAttackEvent = attackEvent;
		// One pusher is spawned per formation entry and placed on the wall at that entry's offset.
		foreach (WallPusherFormation wallPusherFormation in wallInfo.GetWallPusherFormations()) {
			WallPusher wallPusher = Database.Search<Data.Entity>(wallPusherFormation.WallPusher.GetEntity().GetId()).Spawn().GetComponent<WallPusher>();
			wallPusher.SetWall(_wallBossWall, wallPusherFormation.Offset);
			_wallPushers.Add(wallPusher);
		}

		int roomPlayerCount = PlayerManager.RoomPlayerCount;
		int spawnedCount = 0;

		PressurePlateInfoBehaviour.PressurePlateInfo[] pressurePlateInfos = pressurePlateInfo.GetPressurePlateInfos();

		// Moving plates sort ahead of static ones, so they are spawned first when the player-count
		// cap below cuts the list short.
		Array.Sort(pressurePlateInfos, (a, b) => {
			bool aIsMoving = a.PressurePlate is MovingPressurePlate;
			bool bIsMoving = b.PressurePlate is MovingPressurePlate;

			if (aIsMoving && !bIsMoving) return -1;
			if (!aIsMoving && bIsMoving) return 1;
			return 0;
		});

		foreach (PressurePlateInfoBehaviour.PressurePlateInfo info in pressurePlateInfos) {
			Vector3 basePosition = pressurePlateInfo.transform.position + (Vector3)info.Offset;
			Vector3 spawnPosition = basePosition;

			switch (info.MovementType) {
				case MovementType.Linear:
					// The start position is StartRatio of the way along the move offset; for
					// example, 0.5 is its midpoint.
					spawnPosition = Vector3.Lerp(basePosition, basePosition + (Vector3)info.MoveOffset, info.StartRatio);
					break;
				case MovementType.Circle: {
					// StartRatio is a fraction of a full turn: 0.25 gives 90 degrees, which puts
					// the spawn point at (0, Radius × YScale) from the base position.
					float angle = info.StartRatio * 360f * Mathf.Deg2Rad;
					spawnPosition = basePosition + new Vector3(
						Mathf.Cos(angle) * info.Radius,
						Mathf.Sin(angle) * info.Radius * pressurePlateInfo.YScale,
						0
					);
					break;
				}
				case MovementType.Rectangle: {
					Vector2 rectPos = PressurePlateInfoBehaviour.GetRectPosition(Vector2.zero, info.MoveOffset.x, info.MoveOffset.y, info.StartRatio, info.IsClockwise);
					spawnPosition = basePosition + (Vector3)rectPos;
					break;
				}
			}

			PressurePlate pressurePlate = NetworkPoolManager.Get(info.PressurePlate, spawnPosition, Quaternion.identity);
			// Each plate gets its own chain, parented to the plate, which it keeps through
			// SetWallBossChainController.
			WallBossChainController wallBossChainController = NetworkPoolManager.Get(_wallBossChainControllerPrefab, pressurePlate.transform);
			if (WallBoss != null) {
				wallBossChainController.SetWallBoss(WallBoss);
			}
			pressurePlate.SetWallBossChainController(wallBossChainController);

			if (pressurePlate is MovingPressurePlate movingPlate) {
				// Moving plates receive the base position rather than the spawn position, so their
				// path is defined relative to the base point.
				movingPlate.SetInfo(
						info.MovementType,
						basePosition,
						info.MoveOffset,
						info.Radius,
						info.Speed,
						info.StartRatio,
						info.IsClockwise,
						info.IsOneWay,
						pressurePlateInfo.YScale
				);
			}

			_pressurePlates.Add(pressurePlate);

			spawnedCount++;
			// At least 2 plates are spawned even with fewer players; for example, 1 player gives 2
			// plates and 3 players give 3, if the pattern has that many.
			if (spawnedCount >= Mathf.Max(roomPlayerCount, 2)) {
				break;
			}
		}

		// Example: base duration 10, multiplier 2 and ratio 0.5 give 10 × (1 × 0.5 + 1) = 15
		// seconds; a boss push at 0.75 makes that 11.25.
		float duration = pressurePlateInfo.Duration * ((_maxWallPushDurationMultiplier - 1f) * durationRatio + 1f);
		duration *= isBossPush ? _bossAttackDurationMultiplier : 1f;

		_wallCancellationTokenSource?.Cancel();
		_wallCancellationTokenSource = new CancellationTokenSource();

		// startTime is taken before the wait for the pushers, so the time spent waiting counts
		// toward the push duration.
		float startTime = Time.time;
		while (!_wallCancellationTokenSource.IsCancellationRequested) {
			int inSceneCount = 0;
			foreach (WallPusher wallPusher in _wallPushers) {
				// Counts only pushers whose entity is a LivingEntity that has finished
				// initializing; the loop ends once all pushers are counted.
				if (wallPusher.GetEntity() is LivingEntity { IsInitialized: true }) {
					inSceneCount++;
				}
			}

			if (inSceneCount >= _wallPushers.Count) {
				break;
			}

			await UniTask.Yield(_wallCancellationTokenSource.Token);
		}

		float distance = Vector2.Distance(_wallStartTransform.position, _wallEndTransform.position);
		// The wall covers the full start-to-end distance in the duration; for example, 9 units
		// over 11.25 seconds is 0.8 units per second.
		CurrentMoveSpeed = distance / duration;
		OnWallMoveSpeedChanged?.Invoke(CurrentMoveSpeed);

		while (!_wallCancellationTokenSource.IsCancellationRequested && Time.time - startTime < duration) {
			float t = (Time.time - startTime) / duration;
			if (t > 1f) {
				t = 1f;
			}

			_wallBossWall.transform.position = Vector3.Lerp(_wallStartTransform.position, _wallEndTransform.position, t);
			// Plates are not checked during the first second of the push, so the round cannot
			// complete immediately.
			if (Time.time - startTime > 1f && CheckAllPressurePlates()) {
				MissionComplete();
				_wallCancellationTokenSource.Cancel();
				return;
			}

			// When the token is cancelled, this await ends the task with cancellation, so a
			// stopped round never reaches the failure damage below.
			await UniTask.Yield(_wallCancellationTokenSource.Token);
		}

		// Reached only when time runs out: each player takes a copy of the stored attack event,
		// plus a 1.5 second stun when the event has an attacker.
		foreach (PlayerObjectController player in PlayerManager.Players) {
			AttackEvent damage = new AttackEvent(_currentAttackEvent);
			player.Player.TakeDamage(damage);
			if (damage.attacker != null) {
				player.Player.LastingEffectHolder.Add(new StunEffect(damage.attacker, 1.5f));
			}
		}

		MissionFail();
	}

	/// <summary>
	/// Check is called on every plate, even after one fails; an empty list gives true.
	/// </summary>
	private bool CheckAllPressurePlates() {
		bool result = true;
		foreach (PressurePlate pressurePlate in _pressurePlates) {
			if (!pressurePlate.Check()) {
				result = false;
			}
		}

		return result;
	}

	public void MissionComplete() {
		OnMissionComplete?.Invoke();
		_floorAnimator.SetTrigger(AnimatorHash.Active);
		// Pushers are thrown to 70% of the path, stunned for _monsterStunDuration and hit with the
		// stored event, whose damage is first set to 25; all of this needs an attacker.
		if (_currentAttackEvent != null && _currentAttackEvent.attacker != null) {
			Vector2 position = Vector2.Lerp(_wallStartTransform.position, _wallEndTransform.position, 0.7f);

			foreach (WallPusher wallPusher in _wallPushers) {
				if (wallPusher.GetEntity() is LivingEntity livingEntity) {
					ThrowEntity(livingEntity, position);
					livingEntity.LastingEffectHolder.Add(new StunEffect(_currentAttackEvent.attacker, _monsterStunDuration));
					_currentAttackEvent.damage = 25f;
					livingEntity.TakeDamage(_currentAttackEvent);
				}
			}
		}

		StopPush(true);
	}

	public void MissionFail() {
		OnMissionFail?.Invoke();
		StopPush(false);
	}

	/// <summary>
	/// Unlike StopPush, this clears the wall, the event and the pusher list, and raises no event
	/// and cancels no token.
	/// </summary>
	public void RemoveAllThings(bool success = false) {
		if (_wallBossWall != null) {
			_wallBossWall.Explode();
		}

		if (_pressurePlates.Count > 0) {
			foreach (PressurePlate pressurePlate in _pressurePlates) {
				pressurePlate.Kill(success);
			}
		}

		_wallBossWall = null;
		_currentAttackEvent = null;
		_wallPushers.Clear();
		_pressurePlates.Clear();
	}

	/// <summary>
	/// The wall-push end event is raised before the wall explodes, so listeners still see the wall.
	/// </summary>
	public void StopPush(bool success) {
		if (_wallBossWall != null) {
			OnWallPushEnd?.Invoke(_wallBossWall);
		}

		if (_wallBossWall != null) {
			_wallBossWall.Explode();
		}

		if (_pressurePlates.Count > 0) {
			foreach (PressurePlate pressurePlate in _pressurePlates) {
				pressurePlate.Kill(success);
			}

			_pressurePlates.Clear();
		}

		foreach (WallPusher wallPusher in _wallPushers) {
			// Only pushers whose entity is alive are told to stop following the wall.
			if (wallPusher.GetEntity() is LivingEntity { IsDead: false }) {
				wallPusher.RpcStopFollowingWall();
			}
		}

		// Cancelling here ends both loops in WallPushAsync if it is still running.
		_wallCancellationTokenSource?.Cancel();
	}

	public void OnSpawned() {
	}

	public void OnDespawned() {
	}

	public void SetBoss(WallBoss wallBoss) {
		WallBoss = wallBoss;
	}
}
