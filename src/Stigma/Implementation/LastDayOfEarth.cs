/*
 * Drops meteors at random places in the world at random intervals until the stigma is removed.
 * OnCmdApply sets up the lazily loaded meteor prefab. OnRpcApply starts the spawn loop, whose
 * token is linked to RemoveCancellationToken so that removal stops it. Each round waits a random
 * delay, then spawns a meteor through NetworkPoolManager only if the spawn conditions hold.
 */
namespace Stigma.Implementation
{
    using System.Linq;
    using System.Threading;
    using Cysharp.Threading.Tasks;
    using Entities;
    using GameManager;
    using CyvaVan.Util;
    using Luna.Extensions.Attribute;
    using UnityEngine;
    
    public class LastDayOfEarth : Stigma<bool>
    {
        private CancellationTokenSource _cancellationTokenSource;
        
        private LazyResource<GameObject> _spawnObjectPrefab;

        protected override string UpgradeId => "Stigma_LastDayOfEarth";
        protected override bool InitialState => false;

        protected override bool ConditionObjective(bool state) => state;

        private float MinDelay => Data.Params[1];
        private float MaxDelay => Data.Params[2];
        private float SpawnChance => Data.Params[3];
        
        private float ModifiedMinDelay => MinDelay;
        private float ModifiedMaxDelay => MaxDelay * 2f;

        protected override void OnCmdApply()
        {
            _spawnObjectPrefab = new LazyResource<GameObject>("Network/Meteor");
        }

        protected override void OnRpcApply()
        {
            // Cancelling any earlier loop first keeps a repeated apply from running two loops at
            // once.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(RemoveCancellationToken);
            SpawnObjectTask(_cancellationTokenSource).Forget();
        }

        private async UniTask SpawnObjectTask(CancellationTokenSource cancellationTokenSource)
        {
            while (!cancellationTokenSource.IsCancellationRequested)
            {
                // During the Day phase the upper bound doubles. With MinDelay 5 and MaxDelay 10,
                // delays fall in 5–10 seconds otherwise and 5–20 seconds by day.
                var delay = Random.Range(MinDelay, MaxDelay);

                if (GetModifiedDelayCondition())
                {
                    delay = Random.Range(ModifiedMinDelay, ModifiedMaxDelay);
                }
                
                // Seconds become whole milliseconds by truncation, so 7.4567 s waits 7456 ms.
                // Cancelling during the wait ends the task with an exception rather than through
                // the loop condition.
                await UniTask.Delay((int)(delay * 1000), cancellationToken: cancellationTokenSource.Token);
                
                if (GetSpawnCondition())
                {
                    var spawnPosition = GetSpawnPosition();
                    Meteor(spawnPosition);
                }
            }
        }

        private static bool GetModifiedDelayCondition()
        {
            if (!DayCycleManager.IsExist)
            {
                return false;
            }
            
            return DayCycleManager.Instance.DayCycleType == DayCycleType.Day;
        }
        
        private static bool GetSpawnCondition()
        {
            if (!DayCycleManager.IsExist)
            {
                return false;
            }

            if (DayCycleManager.Instance.IsPaused)
            {
                return false;
            }

            return !MonoSingleton<EntityManager>.Instance.LivingEntities.Any(x => x && x.EntityType.HasFlagNonAlloc(EntityType.Boss));
        }
        
        private static Vector2 GetSpawnPosition()
        {
            return WorldBound.GetRandomPosition();
        }

        private void Meteor(Vector3 pos)
        {
            // The prefab is set up only by OnCmdApply, so where that has not run, no meteor
            // spawns.
            if (_spawnObjectPrefab?.Value)
            {
                NetworkPoolManager.Get(_spawnObjectPrefab.Value, pos, Quaternion.identity);
            }
        }
    }
}
