/*
 * Makes a player holder leave fart clouds and poisons enemies inside them. One loop spawns a cloud
 * every 0.5 s at the player's center, first fading out nearby clouds of the same prefab. Each
 * cloud is tracked until its despawn event. A second loop, also every 0.5 s, gathers the targets
 * of all tracked clouds and adds a poison stack to each living one. Both loops end when the remove
 * token cancels, and the spawner also stops when the player is gone or dead.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data;
using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;
using UnityEngine.Pool;
using ZLinq;

namespace LastingEffects
{
    public class StomachacheEffect : LastingEffect
    {
        /// <summary>
        /// Second parameter, passed to each cloud as its holding time; the first slot is 0.
        /// </summary>
        private float FartHoldingTime => Parameters[1];

        private readonly LazyResource<GameObject> FartBombPrefab = new("Prefab/Fart");
        private readonly LazyResource<GameObject> ToxicFartBombPrefab = new("Prefab/ToxicFart");
        
        private readonly List<GroupFart> _farts = new();
        /// <summary>
        /// Set only by the parameterized constructor and used as each poison stack's duration.
        /// </summary>
        private float _poisonDuration;

        public StomachacheEffect()
        {
        }

        // 최대 방귀 삭제시간 추가해줌
        public StomachacheEffect(Entity attacker, float duration, float fartHoldingTime = 16, float poisonDuration = 3)
        {
            _poisonDuration = poisonDuration;
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Stomachache_34"), attacker, duration, new float[] { 0, fartHoldingTime });
        }

        private const float Delay = 0.5f;
        public override void OnRpcApply()
        {
            base.OnRpcApply();
            // Non-player holders get only the base visual and no clouds.
            if (Holder.Entity is not Player player) return;
            FartAsync(player).Forget();
            FartDamageAsync(player).Forget();

            // The gas sound plays only for the local player.
            if (player.isLocalPlayer)
            {
                MonoSingleton<SoundManager>
                    .Instance
                    .PlaySound(new SoundData
                    {
                        SoundEnum = SoundEnum.Gas, Position = player.Center.position, Volume = 0.3f,
                        MinDistance = 0.2f, MaxDistance = 6
                    });
            }
        }

        private async UniTask FartDamageAsync(Player player)
        {
            while (!RemoveCancelToken.IsCancellationRequested)
            {
                // Pooled list, returned when this iteration ends.
                using var _ = CollectionPool<List<Entity>, Entity>.Get(out var entities);
                foreach (var fart in _farts)
                    entities.AddRange(fart.GetTargetsInRange());
                
                // Distinct limits an entity standing in several overlapping clouds to one poison
                // stack per tick.
                foreach (var entity in entities.Distinct())
                {
                    if (entity is LivingEntity living)
                        living.LastingEffectHolder.Add(new PoisonStackEffect(player, _poisonDuration));
                }
                
                await UniTask.Delay(TimeSpan.FromSeconds(Delay), DelayType.DeltaTime, PlayerLoopTiming.Update, RemoveCancelToken);
            }
        }
        
        private async UniTask FartAsync(Player player)
        {
            while (!RemoveCancelToken.IsCancellationRequested)
            {
                if (player == null || player.IsDead) break;
                SpawnFart(player);
                await UniTask.Delay(TimeSpan.FromSeconds(Delay), DelayType.DeltaTime, PlayerLoopTiming.Update, RemoveCancelToken, false);
            }
        }

        private void SpawnFart(Player player)
        {
            var fartBombPrefab = player.TraitHolder.IsToxicPoison ? ToxicFartBombPrefab.Value : FartBombPrefab.Value;
            
            // Older clouds of the same prefab within 0.25 of the spawn point fade out before the
            // new one appears.
            GroupFart.FadeOutNearby(player.Center.position, fartBombPrefab.name, 0.25f);
            var fart = PoolManager.Get(fartBombPrefab, player.Center.position, Quaternion.identity).GetComponent<GroupFart>();
            // Clouds target enemies and last for FartHoldingTime, taken from the second parameter.
            fart.Initialize(EntityType.Enemy, 1f, FartHoldingTime);
            _farts.Add(fart);
            // The handler removes the cloud from the list and unsubscribes itself, so despawned
            // clouds stop counting for damage.
            fart.OnDespawn += OnFartDespawn;
        }

        private void OnFartDespawn(GroupFart fart)
        {
            _farts.Remove(fart);
            fart.OnDespawn -= OnFartDespawn;
        }
    }
}
