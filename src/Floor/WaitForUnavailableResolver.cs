/*
 * Resolves the map once every listed object, and every object spawned by a listed network element,
 * is destroyed or inactive in the hierarchy. Awake splits the list. Plain objects are watched
 * directly. Each MapNetworkElement is counted instead, and its OnSpawned event adds the spawned
 * object later. A completion source finishes when all counted elements have reported. OnFloorReady
 * starts the wait, which first awaits that source and then polls the watched objects each frame.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using System.Linq;

namespace Floor
{
    public class WaitForUnavailableResolver : UnderworldResolver, IFloorReady
    {
        [SerializeField] private GameObject[] gameObjects;
        private readonly List<GameObject> _objectsToWatch = new();
        private readonly UniTaskCompletionSource _spawningCompleteTcs = new();
        private int _networkElementToSpawnCount;
        private int _resolvedNetworkElementCount;

        private void Awake()
        {
            foreach (var gameObject in gameObjects)
            {
                if (gameObject.TryGetComponent<MapNetworkElement>(out var component))
                {
                    _networkElementToSpawnCount++;
                    component.OnSpawned += OnNetworkElementSpawned;
                }
                else
                {
                    _objectsToWatch.Add(gameObject);
                }
            }

            if (_networkElementToSpawnCount == 0)
            {
                // If no network element is listed, the source completes here; otherwise the wait
                // would never get past its first await.
                _spawningCompleteTcs.TrySetResult();
            }
        }

        public void OnFloorReady()
        {
            WaitForCompletionAsync().Forget();
        }

        private void OnNetworkElementSpawned(GameObject spawnedObject)
        {
            _objectsToWatch.Add(spawnedObject);
            _resolvedNetworkElementCount++;
            if (_resolvedNetworkElementCount >= _networkElementToSpawnCount)
            {
                _spawningCompleteTcs.TrySetResult();
            }
        }

        private async UniTaskVoid WaitForCompletionAsync()
        {
            await _spawningCompleteTcs.Task;

            await UniTask.WaitUntil(() => _objectsToWatch.All(x => x == null || !x.activeInHierarchy));

            Resolve();
        }
    }
}
