/*
 * A LaserBoss variant that throws prism items at each phase change. Two seconds after
 * ReactivePhase emits, it spawns 2, 3 or 4 items for phase 1, 2 or 3 at the boss. Each item is
 * thrown to the same-index point in that phase's position array. The work runs only where this
 * object has started as a client while NetworkServer.active is true, such as a host.
 */
using UnityEngine;
using Utils;
using Utils.SCVs;
using Data.Items;
using Mirror;
using DG.Tweening;
using Cysharp.Threading.Tasks;
using R3;
using System;

namespace Prototype.Boss.LaserBoss.Variation
{
    public class PrismLaserBoss : LaserBoss
    {
        [SerializeField] private Transform[] phase1PrismPositions;
        [SerializeField] private Transform[] phase2PrismPositions;
        [SerializeField] private Transform[] phase3PrismPositions;
        private IDisposable _reactivePhase;

        public override void OnStartClient()
        {
            base.OnStartClient();
            _reactivePhase = ReactivePhase.Subscribe((_) => SplashPrism().Forget());
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            // Disposing ends the phase subscription so a stopped client schedules no more throws.
            _reactivePhase?.Dispose();
            _reactivePhase = null;
        }

        private async UniTaskVoid SplashPrism()
        {
            if (!NetworkServer.active) return;
            // Passing true ignores Time.timeScale, so the delay is two real seconds.
            await UniTask.Delay(TimeSpan.FromSeconds(2), true);

            // A phase outside 1–3 throws inside this fire-and-forget task, and nothing is spawned.
            var count = CurrentPhase switch
            {
                1 => 2,
                2 => 3,
                3 => 4,
                _ => throw new InvalidOperationException("Invalid phase")
            };
            // Each phase's position array needs at least as many entries as that phase's count: 2,
            // 3 or 4.
            for (var i = 0; i < count; i++)
            {
                var splatter = GetLaserSplatter();
                var targetPoint = CurrentPhase switch
                {
                    1 => phase1PrismPositions[i].position,
                    2 => phase2PrismPositions[i].position,
                    3 => phase3PrismPositions[i].position,
                    _ => throw new InvalidOperationException("Invalid phase")
                };
                splatter.ThrowToPoint(targetPoint, 5, 8, true);
            }
        }

        /// <summary>
        /// Phases 1 and 3 both spawn the triangle prism and phase 2 spawns the square prism, each
        /// dropped at the boss's position.
        /// </summary>
        private Item GetLaserSplatter() => CurrentPhase switch
        {
            1 => ItemDataExtension.Spawn(CyvaVan.Data.Database.Search<Data.Items.Item>("Item_TrianglePrism"),
                transform.position, Quaternion.identity, 0, ItemSpawnType.Drop),
            2 => ItemDataExtension.Spawn(CyvaVan.Data.Database.Search<Data.Items.Item>("Item_SquarePrism"),
                transform.position, Quaternion.identity, 0, ItemSpawnType.Drop),
            3 => ItemDataExtension.Spawn(CyvaVan.Data.Database.Search<Data.Items.Item>("Item_TrianglePrism"),
                transform.position, Quaternion.identity, 0, ItemSpawnType.Drop),
            _ => throw new InvalidOperationException("Invalid phase")
        };
    }
}
