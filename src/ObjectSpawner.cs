/*
 * Repeatedly spawns a prefab at this object's position while the owning entity lives. Each pool
 * spawn starts a loop tied to a token linked to the object's destruction. Every SpawnTime seconds
 * the server sends the Spawn RPC, and each client, host included, takes the prefab from its local
 * pool.
 */
using Cysharp.Threading.Tasks;
using System.Threading;
using Mirror;
using UnityEngine;

public class ObjectSpawner : LivingEntityComponent, IPoolable
{
    [SerializeField] protected float SpawnTime = 1f;
    [SerializeField] protected GameObject SpawnPrefab;
    [SerializeField] protected bool CancelOnAttack = false;
    
    private CancellationTokenSource _cancellationTokenSource;

    public void OnDespawned()
    {
        OnDestroy();
        _cancellationTokenSource?.Cancel();
    }

    public virtual void OnSpawned()
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        
        Spawn(_cancellationTokenSource.Token).Forget();
    }

    private async UniTask Spawn(CancellationToken cancellationToken = default)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Converts seconds to milliseconds: a SpawnTime of 1.5 waits 1500 ms.
            await UniTask.Delay((int)(SpawnTime * 1000), cancellationToken: cancellationToken);
            if(Mirror.NetworkServer.active)
                Spawn();
            // Checked after the spawn, so one more object can appear in the tick in which the
            // entity dies.
            if(CurrentEntity.IsDead)
                return;
        }
    }

    [ClientRpc(includeOwner = true)]
    protected virtual void Spawn()
    {
        if (SpawnPrefab != null)
            PoolManager.Get<GameObject>(SpawnPrefab, transform.position);
    }
}
