/*
 * Replays the wave timeline until a set of target objects is cleared. Awake sorts the configured
 * objects: plain ones are watched directly, while MapNetworkElements are counted and their spawned
 * instances are added to the watch list as each OnSpawned fires. A completion source opens once
 * every expected element has spawned; then a watcher sends the remaining active count to the
 * clients' goal text each frame and, when none remain, kills all observable enemies, stops the
 * director, resolves the floor and destroys this component. Alongside it, a loop replays the
 * director one second after each stop.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using System;
using UI.Clock;
using UnityEngine;
using UnityEngine.Playables;
using System.Linq;

namespace Floor
{
    public class RepeatingWaveResolver : BaseWaveResolver
    {
        [SerializeField] 
        private GameObject[] gameObjects;
        
        private readonly List<GameObject> _objectsToWatch = new();
        private readonly UniTaskCompletionSource _spawningCompleteTcs = new();

        private int _networkElementToSpawnCount;
        private int _resolvedNetworkElementCount;
    
        protected override void Awake()
        {
            base.Awake();

            foreach (var toSpawn in gameObjects)
            {
                if (toSpawn.TryGetComponent(out MapNetworkElement networkElement))
                {
                    _networkElementToSpawnCount++;
                    networkElement.OnSpawned += OnNetworkElementSpawned;
                }
                else
                {
                    _objectsToWatch.Add(toSpawn);
                }
            }

            // Without network elements nothing would ever complete the source, so it is completed
            // here.
            if (_networkElementToSpawnCount == 0)
            {
                _spawningCompleteTcs.TrySetResult();
            }
        }

        public override void OnFloorReady()
        {
            base.OnFloorReady();
            WaitForCompletionAndRepeatWavesAsync().Forget();
            MonoSingleton<GoalUI>.Instance.ShowGoalText("UI_KillGiantPlant", 0);
        }

        private void OnNetworkElementSpawned(GameObject spawnedObject)
        {
            _objectsToWatch.Add(spawnedObject);

            _resolvedNetworkElementCount++;
            // TrySetResult tolerates repeated calls, so extra spawns beyond the expected count are
            // still watched without error.
            if (_resolvedNetworkElementCount >= _networkElementToSpawnCount)
            {
                _spawningCompleteTcs.TrySetResult();
            }
        }

        private async UniTaskVoid WaitForCompletionAndRepeatWavesAsync()
        {
            var cancellationToken = this.GetCancellationTokenOnDestroy();
            await _spawningCompleteTcs.Task;

            // Runs concurrently with the replay loop below; both stop when this component is
            // destroyed.
            UniTask.Void(async () =>
            {
                await UniTask.WaitUntil(() =>
                {
                    // Example: of three watched objects, one destroyed and one inactive leaves a
                    // count of 1, so clients show 1.
                    var currentCount = _objectsToWatch.Count(x => x != null && x.activeInHierarchy);
                    RpcUpdateGoalText(currentCount);

                    // A destroyed or inactive object counts as cleared.
                    return _objectsToWatch.All(x => x == null || !x.activeInHierarchy);
                }, cancellationToken: cancellationToken);

                foreach (var entity in MonoSingleton<EntityManager>.Instance.ObservableEnemies)
                    entity.Kill();
                Director.Stop();

                Resolve();
                Destroy(this);
            });

            // Ends when Destroy(this) cancels the destroy token.
            while (!cancellationToken.IsCancellationRequested)
            {
                Director.Play();
                await UniTask.WaitUntil(() =>
                    Director.state != UnityEngine.Playables.PlayState.Playing, cancellationToken: cancellationToken);
                await UniTask.Delay(TimeSpan.FromSeconds(1), cancellationToken: cancellationToken);
            }
        }

        private void OnDestroy()
        {
            if(MonoSingleton<GoalUI>.IsExist)
                MonoSingleton<GoalUI>.Instance.ShowGoalText("", 0);
        }

        [ClientRpc]
        private void RpcUpdateGoalText(int objectCount)
        {
            if (objectCount > 0)
            {
                MonoSingleton<GoalUI>.Instance.ShowGoalText("UI_KillGiantPlant", objectCount);
            }
            else
            {
                MonoSingleton<GoalUI>.Instance.ShowGoalText("", 0);
            }
        }
    }
}
