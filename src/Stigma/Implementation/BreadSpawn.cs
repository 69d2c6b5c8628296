/*
 * Spawns bread items at random intervals while applied. On apply it starts a loop that waits a
 * random number of seconds between the first and second data parameters, then spawns from the
 * Spawner_Bread spawn data. Each day-cycle status change restarts the loop with a fresh wait, and
 * removal unsubscribes and cancels it.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;

namespace Stigma.Implementation
{
    public class BreadSpawn : DayFloorStigma
    {
        private readonly string[] _spawnableIds = { "Spawner_Bread" };

        private CancellationTokenSource _cancellationTokenSource;

        private float MinDelay => Data.Params[0];

        private float MaxDelay => Data.Params[1];

        protected override string UpgradeId => "Stigma_BreadSpawn";

        protected override int DurationInDays => (int)Data.Params[0];

        protected override void OnRpcApply()
        {
            if (DayCycleManager.IsExist)
            {
                DayCycleManager.Instance.OnStatusChanged += OnStatusChanged;
            }

            StartSpawning();
        }

        private void OnStatusChanged(DayCycleType dayCycleType)
        {
            StartSpawning();
        }

        private void StartSpawning()
        {
            // Cancelling the previous source stops the old loop, and linking the new source to the
            // destroy token means that destroying the object also stops the new loop.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            SpawnAsync(_cancellationTokenSource.Token).Forget();
        }

        private async UniTask SpawnAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // A cancel during the wait ends the loop with a cancellation exception instead of
                // spawning.
                await UniTask.Delay(TimeSpan.FromSeconds(UnityEngine.Random.Range(MinDelay, MaxDelay)), cancellationToken: cancellationToken);

                var id = _spawnableIds[UnityEngine.Random.Range(0, _spawnableIds.Length)];
                var spawnData = BaseItemSpawner.Instance.GetSpawnData(id);

                BaseItemSpawner.Instance.Spawn(spawnData, spawnData.Prefab);
            }
        }

        protected override void OnRpcRemove()
        {
            if (DayCycleManager.IsExist)
            {
                DayCycleManager.Instance.OnStatusChanged -= OnStatusChanged;
            }

            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }
}
