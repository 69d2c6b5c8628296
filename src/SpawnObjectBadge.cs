/*
 * Repeatedly spawns a pooled network prefab at a random world position. OnRpcApply cancels any
 * earlier loop and starts a new one tied to this object's destruction. Each round draws a delay
 * from MinDelay to MaxDelay, or from the modified range during the day, waits, and spawns only if
 * a day cycle exists and is not paused.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using UnityEngine;

public abstract class SpawnObjectBadge : Badge
{
    protected CancellationTokenSource cancellationTokenSource;
    protected abstract LazyResource<GameObject> SpawnObjectPrefab { get; }
    protected abstract float MinDelay { get; }
    protected abstract float MaxDelay { get; }

    protected virtual float ModifiedMinDelay { get; }
    protected virtual float ModifiedMaxDelay { get; }

    protected override void OnRpcApply()
    {
        cancellationTokenSource?.Cancel();
        cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        SpawnObjectTask(cancellationTokenSource).Forget();
    }

    private async UniTask SpawnObjectTask(CancellationTokenSource cancellationTokenSource)
    {
        while (!cancellationTokenSource.IsCancellationRequested)
        {
            var delay = Random.Range(MinDelay, MaxDelay);
            if (GetModifiedDelayCondition())
            {
                delay = Random.Range(ModifiedMinDelay, ModifiedMaxDelay);
            }

            // The delay is in seconds, so 3.2 waits 3200 ms.
            await UniTask.Delay((int)(delay * 1000), cancellationToken: cancellationTokenSource.Token);

            // Checked after the wait, so a pause that starts mid-wait skips that round's spawn.
            if (GetSpawnCondition())
            {
                NetworkPoolManager.Get(SpawnObjectPrefab.Value, GetSpawnPosition(), Quaternion.identity, parent: null);
            }
        }
    }

    protected virtual bool GetModifiedDelayCondition()
    {
        // Without a day cycle, the normal range is used, and GetSpawnCondition blocks every spawn.
        if (!DayCycleManager.IsExist)
            return false;

        return DayCycleManager.Instance.DayCycleType == DayCycleType.Day;
    }

    protected virtual bool GetSpawnCondition()
    {
        if (!DayCycleManager.IsExist)
            return false;

        return !DayCycleManager.Instance.IsPaused;
    }

    protected virtual Vector2 GetSpawnPosition()
    {
        return WorldBound.GetRandomPosition(5f);
    }
}
