/*
 * While active, this stigma periodically drops a devil-hand object onto a random living entity.
 * The command apply step starts a loop tied to the removal token. Each pass waits a random delay
 * and skips spawning while any living boss exists. The target must pass WorldBound.IsIn with a
 * margin of 2.
 */
using System.Linq;
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Mirror;
using R3;
using UnityEngine;

namespace Stigma.Implementation
{
    public class DeathHighFive : Stigma<bool>
    {
        private static LazyResource<GameObject> SpawnObjectPrefab => new("Network/DevilHand");

        protected override string UpgradeId => "Stigma_DeathHighFive";
        protected override bool InitialState => false;
        protected override bool ConditionObjective(bool state) => state;

        private float MinDelay => Data.Params[1];
        private float MaxDelay => Data.Params[2];

        private float SpawnChance => Data.Params[3];

        protected override void OnCmdApply()
        {
            // Removing the stigma cancels RemoveCancellationToken, which ends the loop.
            SpawnLoop(RemoveCancellationToken).Forget();
        }

        private async UniTaskVoid SpawnLoop(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // With parameters 5 and 10, each pass waits between 5 and 10 seconds.
                await UniTask.Delay(TimeSpan.FromSeconds(UnityEngine.Random.Range(MinDelay, MaxDelay)),
                    cancellationToken: cancellationToken);
                // Checked again after the delay, so a removal during the wait never leads to a
                // spawn.
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // Null or destroyed entities are skipped before their boss flag is read.
                var hasBoss = MonoSingleton<EntityManager>.Instance.LivingEntities.Any(x =>
                    x && x.EntityType.HasFlagNonAlloc(EntityType.Boss));

                if (!hasBoss)
                {
                    NetworkPoolManager.Get(SpawnObjectPrefab.Value,
                        GetSpawnPosition(), Quaternion.identity);
                }
            }
        }

        private static Vector2 GetSpawnPosition()
        {
            var triedEntities = new System.Collections.Generic.HashSet<Entity>();
            var target = MonoSingleton<EntityManager>.Instance.LivingEntities
                .Where(x => x && (WorldBound.IsIn(x.transform.position, 2f)) && !triedEntities.Contains(x))
                .RandomPick();
            // When no entity qualifies, the spawn falls back to the world origin.
            if (target == null)
            {
                return Vector2.zero;
            }

            triedEntities.Add(target);
            return target.transform.position;
        }
    }
}
