/*
 * Spawns random items from SpawnableIds at random intervals while a spawn loop runs. Applying the
 * badge subscribes to day-cycle changes and to combat start and end events. Combat start, or any
 * status other than night, restarts the loop with a fresh token. Night or combat end only cancels
 * the loop. Removing the badge unsubscribes from everything and tears the token down.
 */
#pragma warning disable CS0108 // Member hides inherited member; missing new keyword
#pragma warning disable CS0109 // Member does not hide an accessible member; new keyword is not required
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Badges
{
    public abstract class SpawnItemBadge : Badge
    {
        /// <summary>
        /// Token source of the running loop. Each restart cancels and disposes the previous source
        /// first, so only the newest loop keeps spawning. It is linked to destroyCancellationToken,
        /// so destroying the component also stops the loop.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Delay bounds in seconds, taken from the first two badge parameters; for example, 5 and
        /// 10 give waits anywhere from 5 to 10 seconds.
        /// </summary>
        private float MinDelay => Data.Params[0];
        private float MaxDelay => Data.Params[1];

        protected abstract string[] SpawnableIds { get; }

        protected override void OnCmdApply()
        {
            if (NetworkSingleton<DayCycleManager>.IsExist)
            {
                NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged += OnStatusChanged;
            }

            GameEvent.Subscribe<InGameEvent.UnderworldEvent.OnCombatStartEvent>(OnCombatStart);
            GameEvent.Subscribe<InGameEvent.UnderworldEvent.OnCombatEndEvent>(OnCombatEndEvent);
        }

        private void OnCombatStart(InGameEvent.UnderworldEvent.OnCombatStartEvent e)
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();

            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            SpawnAsync(_cancellationTokenSource.Token).Forget();
        }

        private void OnCombatEndEvent(InGameEvent.UnderworldEvent.OnCombatEndEvent e)
        {
            _cancellationTokenSource?.Cancel();
        }
        private void OnStatusChanged(DayCycleType dayCycleType)
        {
            if (dayCycleType == DayCycleType.Night)
            {
                // Night only cancels; the cancelled source is disposed at the next restart or on
                // removal.
                _cancellationTokenSource?.Cancel();
                return;
            }

            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();

            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            SpawnAsync(_cancellationTokenSource.Token).Forget();
        }

        private async UniTask SpawnAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // A cancel during the wait ends the await, so no spawn follows it.
                await UniTask.Delay(TimeSpan.FromSeconds(Random.Range(MinDelay, MaxDelay)),
                    cancellationToken: cancellationToken);
                // The int overload of Random.Range excludes its upper bound, so the index runs
                // from 0 to Length - 1.
                var id = SpawnableIds[Random.Range(0, SpawnableIds.Length)];
                var data = NetworkSingleton<BaseItemSpawner>.Instance.GetSpawnData(id);
                NetworkSingleton<BaseItemSpawner>.Instance.Spawn(data, data.Prefab);
            }
        }

        protected override void OnCmdRemove()
        {
            if (NetworkSingleton<DayCycleManager>.IsExist)
            {
                NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged -= OnStatusChanged;
            }

            GameEvent.Unsubscribe<InGameEvent.UnderworldEvent.OnCombatStartEvent>(OnCombatStart);
            GameEvent.Unsubscribe<InGameEvent.UnderworldEvent.OnCombatEndEvent>(OnCombatEndEvent);

            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }
}
