using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Traits
{
    /// <summary>
    /// A summoning circle: the server gives it a monster id, and spawnDelay seconds later the
    /// monster rises at its centre (summoned by a trait) and the circle returns to the pool.
    /// </summary>
    public class ConjuringSpawner : NetworkBehaviour, IPoolSpawn, IPoolDespawn
    {
        [SerializeField] private float spawnDelay = 1f;

        private CancellationTokenSource _cancellationTokenSource;

        public void OnSpawned() =>
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        public void OnDespawned() => _cancellationTokenSource?.Cancel();

        [Server]
        public void SetId(string monsterId) => SpawnAsync(monsterId, _cancellationTokenSource.Token).Forget();

        private async UniTaskVoid SpawnAsync(string monsterId, CancellationToken token)
        {
            if (await UniTask.Delay(TimeSpan.FromSeconds(spawnDelay), cancellationToken: token).SuppressCancellationThrow())
                return;
            WaveManager.SpawnMonster(monsterId, transform.position, SummonType.Trait);
            NetworkPoolManager.Release(this);
        }
    }
}
