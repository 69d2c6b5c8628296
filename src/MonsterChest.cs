using Cysharp.Threading.Tasks;
using Floor;
using UnityEngine;
using System.Collections.Generic;
using Data.Items;
using Mirror;

/// <summary>
/// 몬스터를 소환하고 몬스터 처치 시 클리어 보상을 지급하는 상자
/// </summary>
public class MonsterChest : BaseRewardChestItemEvent
{
    [SerializeField] private List<MonsterSpawnData> _monsters;
    [SerializeField] private float _spawnRange = 4f;
    [SerializeField] private float _spawnDelayBetweenMonsters = 0.05f;

    private readonly List<LivingEntity> _spawnedMonsters = new();
    private bool _isSpreadingMonsters;

    /// <summary>
    /// Does nothing, so OnEnable rolls no rewards; RewordItems keeps only what the server passes
    /// in.
    /// </summary>
    protected override void SetRewordItems()
    {
        // do nothing
    }

    /// <summary>
    /// Does not call base, so no rewards are spread here; the chest locks the doors and spawns
    /// monsters instead.
    /// </summary>
    protected override void SpreadItems()
    {
        // 클라이언트에서 잠금 선반영 (서버의 SetLockDoor(true)는 자동 영속 모드이므로 여기서는 Visual만)
        foreach (var door in NetworkSingleton<Underworld>.Instance.DoorItemEvents)
        {
            door.SetLockDoor(true);
        }

        // Fire-and-forget; the rest of this method runs before any monster exists.
        SpreadMonsters().Forget();

        // WaveRunner 활성화 (이후 추가 몬스터는 WaveRunner가 관리)
        var waveRunner = FindFirstObjectByType<WaveRunner>();
        if (waveRunner == null) return; // WaveRunner가 없으면 무시
        if (waveRunner.IsPlaying)
        {
            Debug.LogWarning("WaveRunner is already playing");
            return;
        }

        waveRunner.StartWave();
    }

    private async UniTask SpreadMonsters()
    {
        // Captured before the wait, so the chest's position at open time is used.
        var spawnPosition = transform.position + new Vector3(0, 0.1f, 0);
        await UniTask.WaitForSeconds(0.02f);
        _spawnedMonsters.Clear();
        // While set, deaths during spawning do not unlock the doors; the check after the loop
        // covers them.
        _isSpreadingMonsters = true;

        foreach (var monster in _monsters)
        {
            // 호스트 포함 RoomPlayerCount로 몬스터 수 결정
            // 서버 활성화 후 RoomAllPlayers에 자신이 포함되지 않아 -1이 되는 버그 방지
            int batchSize = Mathf.Min(1, monster.Amounts[PlayerManager.RoomPlayerCount - 1]);
            // Amounts needs one entry per player count; a count of 0 indexes -1 and throws.
            int remainingMonsters = monster.Amounts[PlayerManager.RoomPlayerCount - 1];

            // 배치별로 몬스터 소환
            while (remainingMonsters > 0)
            {
                int currentBatch = Mathf.Min(batchSize, remainingMonsters);
                remainingMonsters -= currentBatch;

                for (int i = 0; i < currentBatch; i++)
                {
                    // 보물상자 사방으로 몬스터 소환
                    float angle = Random.Range(0f, 360f);
                    // Point on a circle of radius _spawnRange around the chest: angle 90 with
                    // range 4 gives offset (0, 4) on X/Z.
                    float offsetX = _spawnRange * Mathf.Cos(angle * Mathf.Deg2Rad);
                    float offsetZ = _spawnRange * Mathf.Sin(angle * Mathf.Deg2Rad);

                    var offset = new Vector2(offsetX, offsetZ);
                    const float spawnZ = 1f;

                    var entity = MonoSingleton<EntityManager>.Instance.DropEntity(
                        monster.Monster,
                        spawnPosition,
                        offset,
                        spawnZ,
                        0.3f,
                        ExplosionManager.YRatio,
                        SummonType.Manager
                    );

                    if (entity != null)
                    {
                        _spawnedMonsters.Add(entity);
                        entity.OnServerDeadEvent += OnMonsterDead;
                    }
                }

                // 배치 간 지연
                if (remainingMonsters > 0)
                    await UniTask.WaitForSeconds(_spawnDelayBetweenMonsters);
            }
        }

        _isSpreadingMonsters = false;
        // Covers every monster dying during spawning, or none spawning, which unlocks the doors at
        // once.
        CheckAllMonstersDead();
    }

    [Server]
    private void OnMonsterDead(AttackEvent attackEvent)
    {
        var entity = attackEvent.target as LivingEntity;
        if (entity == null) return;

        // Only monsters spawned by this chest count; unsubscribing keeps a second death event from
        // being handled.
        if (_spawnedMonsters.Contains(entity))
        {
            _spawnedMonsters.Remove(entity);
            entity.OnServerDeadEvent -= OnMonsterDead;

            // SpreadMonsters의 배치 루프가 완료되지 않았으면 CheckAllMonstersDead 건너뜀
            if (_isSpreadingMonsters) return;

            CheckAllMonstersDead();
        }
    }

    [Server]
    private void CheckAllMonstersDead()
    {
        // 모든 몬스터 처치 시 문 잠금 해제
        // 모든 클라이언트 이벤트 해제 로직(ReleaseMonsterChestLock, StaminaBuff 등)도 트리거
        if (_spawnedMonsters.Count == 0)
        {
            UnlockDoors();
        }
    }

    [Server]
    private void UnlockDoors()
    {
        // WaveRunner가 활성 상태면 문 해제를 위임 (클리어/실패 시 잠금 해제)
        // StopWaveRunner()는 NetworkServer.Destroy()만 호출하고 SetActive(false)를 건너뛰므로
        // OnDisable을 트리거하지 못하여 문이 영구 잠김되는 버그 방지
        var waveRunner = FindFirstObjectByType<WaveRunner>();
        if (waveRunner != null && waveRunner.IsWaveActive)
        {
            Debug.Log($"[MonsterChest] WaveRunner 활성 중 — 문 해제를 WaveRunner에 위임");
            return;
        }

        // 클리어 = 문 잠금 해제 → 영속 열림 상태 진입
        // 모든 클라이언트의 UnderworldDoor.HandleSyncLockDoor(false)가 트리거되어
        // ReleaseMonsterChestLock, StaminaBuff 구독 해제 등이 수행됨
        foreach (var door in NetworkSingleton<Underworld>.Instance.DoorItemEvents)
        {
            door.SetLockDoor(false);
        }
    }

    public override void OnDespawned()
    {
        _spawnedMonsters.ForEach(m =>
        {
            // Destroyed Unity objects compare equal to null, so they are skipped.
            if (m != null) m.OnServerDeadEvent -= OnMonsterDead;
        });
        _spawnedMonsters.Clear();
        base.OnDespawned();
    }
}
