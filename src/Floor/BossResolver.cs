/*
 * Ends a boss floor once its boss has appeared and every observable enemy is gone. The boss ring
 * element's spawn gives access to the BossRing, whose boss-spawn event raises a combat start event
 * with true, fires onBossSpawned and starts polling. After one second it checks each frame; at
 * zero enemies it raises combat end, resolves the floor and destroys this component, which fires
 * onBossDied.
 */
using Cysharp.Threading.Tasks;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Floor
{
    public class BossResolver : UnderworldResolver
    {
        [SerializeField] 
        private MapNetworkElement bossRingElement;
        
        public MapNetworkElement BossRingElement => bossRingElement;
        public Vector2 BossSpawnPosition = Vector2.zero;

        [SerializeField]
        private UnityEvent onBossSpawned;
        
        [SerializeField]
        private UnityEvent onBossDied;

        private void Awake()
        {
            // Subscribed in Awake so the handler exists before the ring spawns; the spawned ring
            // must carry a BossRing component.
            bossRingElement.OnSpawned += OnBossRingSpawned;
        }

        private void OnBossRingSpawned(GameObject bossRingObject)
        {
            bossRingObject.GetComponent<BossRing>().OnBossSpawned += OnBossSpawned;
        }

        private void OnBossSpawned()
        {
            GameEvent.Invoke(new InGameEvent.UnderworldEvent.OnCombatStartEvent(true));
            ResolveAsync().Forget();

            onBossSpawned.Invoke();
        }

        private async UniTaskVoid ResolveAsync()
        {
            // Destroying this component cancels both the delay and the polling loop.
            var ct = destroyCancellationToken;
            await UniTask.Delay(TimeSpan.FromSeconds(1), cancellationToken: ct);
            while (!ct.IsCancellationRequested)
            {
                await UniTask.Yield(ct);
                
                if (MonoSingleton<EntityManager>.Instance.ObservableEnemies.Count <= 0)
                {
                    GameEvent.Invoke(new InGameEvent.UnderworldEvent.OnCombatEndEvent());
                    Resolve();
                    Destroy(this);
                    return;
                }
            }
        }

        /// <summary>
        /// onBossDied fires on any destruction of this component, not only after the enemy count
        /// reaches zero.
        /// </summary>
        private void OnDestroy()
        {
            onBossDied.Invoke();
        }
    }
}
