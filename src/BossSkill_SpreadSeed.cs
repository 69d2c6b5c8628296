using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Boss skill that spits seeds around the boss and keeps them so they can be detonated later,
/// singly or all at once.
/// </summary>
public class BossSkill_SpreadSeed : BossSkillHolder
{
    protected static readonly int SpitHash = Animator.StringToHash("Spit");

    [SerializeField] private float _seedSpawnInterval = 0.2f; // 시드 간격
    [SerializeField] private float _rotateRatio = 0.5f;
    [SerializeField] private int _seedCount = 5;

    [Header("광폭화 공격 거리")]
    [SerializeField] private float _enragedMinMoveDistance = 8f; // 광폭화 공격 시 최소 이동 거리
    [SerializeField] private float _enragedMaxMoveDistance = 15f; // 광폭화 공격 시 최대 이동 거리
    [SerializeField] private float _distanceDistributionPower = 1f; // 이동 거리 분포 거듭제곱 (1=균등, >1=먼 거리 선택 확률 증가)
    [SerializeField] protected float FloorAngle = 45f;


    [SerializeField] private List<RafflesiaBossSeed> _rafflesiaBossSeedPrefabs = new();

    [SerializeField] private float _endDelay = 1f;

    protected RafflesiaWatch RafflesiaWatch;
    protected RafflesiaBoss RafflesiaBoss;

    private List<RafflesiaBossSeed> _plantedSeeds = new();
    private float _currentRotation = 210;

    /// <summary>
    /// Flattens the vertical axis for the tilted floor. At 45 degrees it is about 0.707.
    /// </summary>
    protected float YRatio => Mathf.Cos(FloorAngle * Mathf.Deg2Rad);

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);

        RafflesiaBoss = bossBase as RafflesiaBoss;
        RafflesiaWatch = bossWatch as RafflesiaWatch;
        
        // Reset at Init so the seed angle sequence always restarts at 210 degrees.
        _currentRotation = 210;
    }

    public override void GoSkill(Entity target)
    {
        base.GoSkill(target);
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        // Hide is turned off during the spit and back on after every seed is planted.
        // If the skill is cancelled mid-spit, hide is still turned back on, unless a stun cancelled
        // it: the stun exposes the boss and hides it again at its end.
        RafflesiaBoss?.IsHideActive(false);

        try
        {
            for (int i = 0; i < _seedCount; i++)
            {
                var seedPosition = GetRandomWorldPositionAroundBoss();
                Direction = (seedPosition - BossBase.transform.position).normalized;

                float delay = _seedSpawnInterval;

                BossWatch.SetWatchDir(Direction, delay * _rotateRatio, Ease.Linear);
                // The spit trigger fires 0.06 s before planting. With interval 0.2 and ratio 0.5 the
                // waits are 0.04, 0.06 and 0.1 s per seed. A rotate part shorter than 0.06 s gives a
                // negative wait.
                await UniTask.WaitForSeconds(delay * _rotateRatio - 0.06f, false, PlayerLoopTiming.Update, cancellationToken);

                BossAnimator.SetTrigger(SpitHash);
                await UniTask.WaitForSeconds(0.06f, false, PlayerLoopTiming.Update, cancellationToken);

                PlantSeedToPosition(seedPosition);
                await UniTask.WaitForSeconds(delay * (1 - _rotateRatio), false, PlayerLoopTiming.Update, cancellationToken);
            }
        }
        finally
        {
            if (!MonsterStateController.HasState(MonsterState.Groggy))
                RafflesiaBoss?.IsHideActive(true);
        }

        await UniTask.WaitForSeconds(_endDelay, false, PlayerLoopTiming.Update, cancellationToken);

        StopSkill();
    }

    private void PlantSeedToPosition(Vector3 position)
    {
        if (_rafflesiaBossSeedPrefabs.Count == 0)
        {
            Debug.LogWarning("No seed prefabs assigned.");
            return;
        }

        if (RafflesiaBoss == null)
        {
            Debug.LogWarning("RafflesiaBoss reference is null.");
            return;
        }

        var seedPrefab = _rafflesiaBossSeedPrefabs.RandomPick();

        if (seedPrefab == null)
        {
            Debug.LogWarning("Selected RafflesiaBossSeed prefab is null.");
            return;
        }

        // Seed spawns at the boss and gets the target position through Init, with the number 2.7
        // passed alongside.
        var seed = NetworkPoolManager.Get(seedPrefab, BossBase.transform.position, Quaternion.identity);
        seed.Init(RafflesiaBoss, position, 2.7f);
        
        // Tracked so ActivateClosestSeed and ActivateAllSeed can detonate it.
        _plantedSeeds.Add(seed);
    }

    public void ActivateClosestSeed(Vector3 position)
    {
        if (RafflesiaBoss == null)
        {
            return;
        }
        
        RafflesiaBossSeed closestSeed = null;
        float closestDistance = float.MaxValue;

        foreach (var seed in _plantedSeeds)
        {
            // Squared distance is enough for comparison. Seeds that are destroyed but not removed
            // are still read here.
            float distance = (seed.transform.position - position).sqrMagnitude;
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closestSeed = seed;
            }
        }

        // Only the single nearest seed explodes and leaves the list; an empty list does nothing.
        closestSeed?.ExplodeSeed();
        if (closestSeed != null)
            _plantedSeeds.Remove(closestSeed);
    }

    public void ActivateAllSeed()
    {
        foreach (var seed in _plantedSeeds)
        {
            seed.ExplodeSeed();
        }
        
        // Cleared after exploding, so each seed is detonated only once.
        _plantedSeeds.Clear();
    }

    private Vector3 GetRandomWorldPositionAroundBoss()
    {
        Bounds worldBounds = WorldBound.Collider2D.bounds;
        Vector3 bossPos = BossBase.transform.position;
        float minDistance = 3f;
        int maxAttempts = 20;

        // 연속 넘버가 가까워지지 않도록 rotation 계속 랜덤으로 조금씩 회전시켜줌.
        // 범위는 10~60: 경계 침범 안함, 120: 최대 120도 범위라서 일직선으로 두 번 연속 시드가 뿌려질 확률이 낮음.
        // 양방향으로만 뿌리려고 min 210.

        // 월드 경계까지의 최대 거리 계산 (보스 위치에서 각 경계까지의 거리)
        float maxDistanceToBounds = Mathf.Max(
            Vector2.Distance((Vector2)bossPos, new Vector2(worldBounds.min.x, worldBounds.min.y)),
            Vector2.Distance((Vector2)bossPos, new Vector2(worldBounds.max.x, worldBounds.max.y))
        );
        
        // 최대 이동 거리를 월드 경계까지의 거리로 제한
        float effectiveMaxDistance = Mathf.Min(_enragedMaxMoveDistance, maxDistanceToBounds);

        for (int i = 0; i < maxAttempts; i++)
        {
            // 10 ~ 60 범위의 랜덤 회전
            float plusRotation = UnityEngine.Random.Range(10f, 60f);

            _currentRotation += plusRotation;
            // Keeps the angle in 210 to 330. For example 320 plus 40 gives 360, then (150 % 120) +
            // 210 = 240.
            _currentRotation = (_currentRotation - 210f) % 120f + 210f; // 210~330 범위로 보정

            float angleRad = _currentRotation * Mathf.Deg2Rad;
            
            // 간격 적용 (_enragedMinMoveDistance ~ effectiveMaxDistance 범위)
            // 거듭제곱을 적용해서 먼 거리 선택 확률을 높임
            float randomValue = UnityEngine.Random.Range(0f, 1f);
            // A power above 1 pushes values toward 0, so small offsets become more likely despite
            // the field's comment. For example 0.5 squared gives 0.25.
            float distanceOffset = Mathf.Pow(randomValue, _distanceDistributionPower);
            // If effectiveMaxDistance falls below the minimum, distances fall below
            // _enragedMinMoveDistance.
            float distance = _enragedMinMoveDistance + distanceOffset * (effectiveMaxDistance - _enragedMinMoveDistance);

            Vector3 candidatePos = bossPos + new Vector3(
                Mathf.Cos(angleRad) * distance,
                Mathf.Sin(angleRad) * distance * YRatio, // Y 값은 YRatio 비율로 축소됨
                0f
            );

            // 경계 보정
            candidatePos.x = Mathf.Clamp(candidatePos.x, worldBounds.min.x, worldBounds.max.x);
            candidatePos.y = Mathf.Clamp(candidatePos.y, worldBounds.min.y, worldBounds.max.y);

            // 가까운 시드 거리 확인
            bool tooClose = false;
            foreach (var seed in _plantedSeeds)
            {
                if (seed == null) continue;
                // A candidate within 3 units of any planted seed is rejected. After 20 rejections
                // the fallback is used.
                if (Vector3.Distance(candidatePos, seed.transform.position) < minDistance)
                {
                    tooClose = true;
                    break;
                }
            }

            if (!tooClose)
                return candidatePos;
        }

        // 재시도 실패 시 안전 위치
        float fallbackAngleRad = UnityEngine.Random.Range(180f, 360f) * Mathf.Deg2Rad;
        // The fallback uses the full max distance over 180 to 360 degrees, with no bounds clamp
        // and no seed spacing check.
        return bossPos + new Vector3(
            Mathf.Cos(fallbackAngleRad) * _enragedMaxMoveDistance,
            Mathf.Sin(fallbackAngleRad) * _enragedMaxMoveDistance * YRatio,
            0f
        );
    }
}
