/*
 * While the player is dead, spawns waves of temporary monsters around the player's feet through a
 * networked spawner, one wave per interval. Each tombstone initialization restarts the wave loop
 * with a fresh token linked to the trait's lifetime. The loop cancels itself once the player is
 * alive or gone. Dark-type traits spawn nothing.
 */
using Mirror;
using UnityEngine;
using System.Threading;
using CyvaVan.Util;
using Cysharp.Threading.Tasks;

namespace Traits
{
    using Entities;

    public class TombNecromace : Trait
    {
        private readonly string[] _monsterIds = { "Entity_MeleeMonster_03", "Entity_MiniMonster_32" };

        private CancellationTokenSource _cancellationTokenSource;

        private static readonly LazyResource<NecromancySpawner> Spawner = new("Network/Traits/Necromancy/NecromancySpawner");
        private float SpawnInterval => Data.Params[0]; // 몬스터 스폰 간격
        private float MinSpawnAmount => Data.Params[1]; // 최소 몬스터 스폰 수
        private float MaxSpawnAmount => Data.Params[2]; // 최대 몬스터 스폰 수
        private float EntitySpeedMultiplier => Data.Params[3]; // 소환된 몬스터 속도 배율
        private float EntityDuration => Data.Params[4]; // 소환된 몬스터 유지 시간

        /// <summary>
        /// Spawn points are placed between one and two units from the player's feet in a random
        /// direction.
        /// </summary>
        private const float SpawnDistanceMax = 2f;
        private const float SpawnDistanceMin = 1f;
        protected override void OnRpcApply()
        {
            if (Player == null)
                return;
            Player.OnTombstoneInitialized += OnTombstoneInitialized;
        }

        protected override void OnRpcRemove()
        {
            if (Player == null)
                return;
            Player.OnTombstoneInitialized -= OnTombstoneInitialized;
        }

        private void OnTombstoneInitialized(Tombstone tombstone)
        {
            switch (TraitType)
            {
                case Traits.TraitType.Dark:
                    return;
            }

            _cancellationTokenSource?.Cancel();
            // Cancelling the previous source first keeps a single wave loop running at a time.
            _cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(TraitCancellationToken);
            SpawnTask().Forget();
        }

        private async UniTask SpawnTask()
        {
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                // The loop continues only while the player is dead; a revive or a missing player
                // cancels the token and ends it.
                if (Player == null || !Player.IsDead)
                {
                    _cancellationTokenSource?.Cancel();
                    return;
                }

                // The float draw is truncated to a count; with a minimum of 1 and a maximum of 3,
                // the draw lies from 1 to 4 and gives mostly 1, 2 or 3.
                var spawnAmount = (int)Random.Range(MinSpawnAmount, MaxSpawnAmount + 1);
                for (var i = 0; i < spawnAmount; i++)
                {
                    var spawnDirection = Random.insideUnitCircle.normalized;
                    var spawnPosition = (Vector2)Player.PlayerFootTransform.position +
                                        Random.Range(SpawnDistanceMin, SpawnDistanceMax) * spawnDirection;
                    var entityId = _monsterIds.RandomPick();

                    // Only the server creates spawners; on clients the loop still runs and waits
                    // but creates nothing.
                    if (entityId != null && NetworkServer.active)
                    {
                        NetworkPoolManager.Get(Spawner.Value, spawnPosition)
                            .Initialize(entityId, EntityDuration, EntitySpeedMultiplier, Player);
                    }
                }

                this.TriggerActivateTraitServer();

                // Cancelling the token interrupts this wait, so removal or a new tombstone stops
                // the loop promptly.
                await UniTask.WaitForSeconds(SpawnInterval,
                    cancellationToken: _cancellationTokenSource.Token);
            }
        }
    }
}
