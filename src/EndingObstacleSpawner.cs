/*
 * Server-side spawner that drops EndingObstacle instances from the network pool above itself, at a
 * random x within plus or minus spawnRangeX. StartSpawning launches a loop that waits startDelay
 * and then keeps spawning. As elapsed time grows, the loop shortens the interval and raises the
 * fall-speed bonus. StopSpawning cancels and disposes the loop's token source, and OnDestroy calls
 * it as well. The spawner picks each obstacle's data index and fall speed from the prefab and
 * passes them to Initialize.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class EndingObstacleSpawner : NetworkBehaviour
{
    [Header("Prefab")]
    [SerializeField] private EndingObstacle obstaclePrefab;

    [Header("Spawn Area")]
    [Tooltip("장애물이 소환되는 Y 위치 (화면 위쪽)")]
    [SerializeField] private float spawnY = 10f;
    [Tooltip("장애물이 소환되는 X 범위 (-range ~ +range)")]
    [SerializeField] private float spawnRangeX = 6f;

    [Header("Spawn Timing")]
    [Tooltip("소환 간격 (초)")]
    [SerializeField] private float spawnInterval = 1.5f;
    [Tooltip("시간이 지남에 따라 소환 간격이 줄어드는 최소값")]
    [SerializeField] private float minSpawnInterval = 0.4f;
    [Tooltip("소환 간격이 줄어드는 속도 (초당)")]
    [SerializeField] private float intervalDecreaseRate = 0.02f;

    [Header("Obstacle Settings")]
    [Tooltip("시간이 지남에 따라 낙하 속도가 증가하는 비율 (초당)")]
    [SerializeField] private float fallSpeedIncreaseRate = 0.1f;

    [Tooltip("각 장애물 FallSpeed에 더해지는 최대 보너스 속도")]
    [SerializeField] private float maxFallSpeedBonus = 7f;

    [Header("Start Delay")]
    [Tooltip("게임 시작 후 소환이 시작되기까지의 대기 시간 (초)")]
    [SerializeField] private float startDelay = 3f;

    private bool _spawning = false;
    private CancellationTokenSource _cts;

    public void StartSpawning()
    {
        if(!NetworkServer.active) return;
        // The _spawning flag turns repeat calls into no-ops, so only one loop runs per start.
        if(_spawning) return;
        
        _spawning = true;
        _cts = new CancellationTokenSource();
        SpawnLoopAsync(_cts.Token).Forget();
    }

    public void StopSpawning()
    {
        _spawning = false;
        // The null-conditional calls let StopSpawning run repeatedly, or on a client that never
        // started, without effect.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async UniTask SpawnLoopAsync(CancellationToken ct)
    {
        await UniTask.WaitForSeconds(startDelay, cancellationToken: ct);

        float elapsed = 0f;
        while (_spawning && !ct.IsCancellationRequested)
        {
            SpawnObstacle(elapsed);

            // Example with the defaults: at elapsed 30 the interval is max(0.4, 1.5 - 0.6) = 0.9
            // s, and it reaches the 0.4 floor from elapsed 55.
            float currentInterval = Mathf.Max(minSpawnInterval, spawnInterval - elapsed * intervalDecreaseRate);
            await UniTask.WaitForSeconds(currentInterval, cancellationToken: ct);

            // elapsed counts only the intervals waited after startDelay, not the delay itself.
            elapsed += currentInterval;
        }
    }

    private void SpawnObstacle(float elapsed)
    {
        if (!NetworkServer.active) return;

        float x = Random.Range(-spawnRangeX, spawnRangeX);
        Vector3 pos = transform.position + new Vector3(x, spawnY, 0f);

        var obstacle = NetworkPoolManager.Get<EndingObstacle>(obstaclePrefab, pos, Quaternion.identity);

        // 서버에서 stats를 결정해 파라미터로 전달 (클라이언트는 SyncVar로 수신)
        int spriteCount = obstaclePrefab.SpriteCount;
        // The index is drawn against the prefab's table but used on the pooled instance, so both
        // must hold the same data.
        int dataIndex = spriteCount > 0 ? Random.Range(0, spriteCount) : 0;
        float fallSpeed = obstaclePrefab.GetFallSpeed(dataIndex);
        // Example: at elapsed 30 the bonus is min(7, 3) = 3, and it reaches the cap of 7 at
        // elapsed 70.
        float speedBonus = Mathf.Min(maxFallSpeedBonus, elapsed * fallSpeedIncreaseRate);
        float boostedFallSpeed = fallSpeed + speedBonus;

        obstacle.Initialize(pos, dataIndex, boostedFallSpeed);
    }

    private void OnDestroy() => StopSpawning();
}
