/*
 * Leaves a trail of gas clouds along each roll, and each cloud adds poison stacks to the attack
 * targets standing in it. On apply, the trait subscribes to the roll event and builds a
 * floor-effect helper whose tick callback adds poison only on the server. The server's roll
 * handler broadcasts RpcFart. Each client then spawns clouds at the player's center, spaced evenly
 * across the roll's duration. The prefab, toxic or normal, is chosen again on every fart, so a
 * change to the owner's toxic flag applies to later trails. Removal unsubscribes from the roll
 * event and disposes the helper.
 */
using System;
using System.Collections.Generic;
using CyvaVan.Util;
using Mirror;
using Unity.Mathematics;
using Cysharp.Threading.Tasks;
using Helpers;
using UnityEngine;

namespace Traits
{
    public class FartSpin : Trait
    {
        private readonly LazyResource<GameObject> FartBombPrefab = new("Prefab/Fart");
        private readonly LazyResource<GameObject> ToxicFartBombPrefab = new("Prefab/ToxicFart");
        private FloorEffectHelper _floorEffectHelper;

        /// <summary>
        /// Length of each poison stack that a cloud tick adds.
        /// </summary>
        private float Duration => Data.Params[0];
        /// <summary>
        /// How long each spawned cloud stays, passed to Spawn as the holding time.
        /// </summary>
        private float FartHoldingTime => Data.Params[1];

        protected override void OnRpcApply()
        {
            Player.PlayerRoll.OnRpcRoll += OnRoll;
            var fartPrefab = Owner.IsToxicPoison ? ToxicFartBombPrefab.Value : FartBombPrefab.Value;
            if (fartPrefab == null)
            {
                Debug.LogError("FartBombPrefab is null");
                return;
            }

            // Clouds tick every 0.5 and are passed int.MaxValue as the count argument. The helper
            // stops with the trait's cancellation token.
            _floorEffectHelper = FloorEffectHelper.Create(OnFartTick, Player.AttackTargets,
                fartPrefab.GetComponent<GroupFart>(), 0.5f, int.MaxValue,
                TraitCancellationToken);
        }

        private void OnFartTick(IEnumerable<Entity> entities)
        {
            // The tick runs on every peer, but only the server adds the stacks, so each stack is
            // added once and not once per peer.
            if (!NetworkServer.active) return;

            foreach (var entity in entities)
            {
                if (entity is not LivingEntity livingEntity) continue;
                livingEntity.LastingEffectHolder.Add(new LastingEffects.PoisonStackEffect(Player, Duration));
            }
        }


        protected override void OnRpcRemove()
        {
            Player.PlayerRoll.OnRpcRoll -= OnRoll;
            _floorEffectHelper.Dispose();
        }

        private void OnRoll(Vector3 vector)
        {
            // The roll event is raised on every peer. Only the server continues, so the RPC is
            // broadcast once per roll.
            if (!NetworkServer.active) return;
            this.TriggerActivateTraitServer(false);
            RpcFart();
        }

        [ClientRpc]
        private void RpcFart()
        {
            if (!Player) return;

            // Speed factor is half the absolute move speed, capped at MaxRollDistance. With a cap
            // of 5, a speed of 6 gives 3, and a speed of 12 gives 5.
            float moveSpeed = Mathf.Min(Mathf.Abs(Player.Stat.MoveSpeed.Value) / 2, Player.PlayerStat.MaxRollDistance);
            float distance = Player.PlayerStat.RollDistance.Value * moveSpeed;

            const float fartRadius = 1f;
            // With a radius of 1, the cloud count equals the distance. A RollDistance of 2 with a
            // factor of 3 gives 6 clouds.
            float fartAmount = distance / fartRadius;

            float rollDuration = Player.PlayerStat.RollDuration.Value;
            // A 0.6 s roll split over 6 clouds spaces them 0.1 s apart, so the trail ends as the
            // roll ends.
            float fartDuration = rollDuration / fartAmount;

            // Only the owning player's client plays the sound.
            if (Player.isLocalPlayer)
                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                {
                    SoundEnum = SoundEnum.Gas,
                    Position = transform.position,
                    Volume = 0.3f,
                    MinDistance = 0.2f,
                    MaxDistance = 6f
                });

            FartSkillAsync().Forget();

            var fartPrefab = Owner.IsToxicPoison ? ToxicFartBombPrefab.Value : FartBombPrefab.Value;
            _floorEffectHelper.Effect = fartPrefab.GetComponent<GroupFart>();

            async UniTask FartSkillAsync()
            {
                // The token is captured once, so clouds still pending stop when the trait is
                // removed.
                var cancellationToken = TraitCancellationToken;
                // The bound is a float, so a count of 6.5 gives seven spawns and a distance of
                // zero gives none.
                for (int i = 0; i < fartAmount; i++)
                {
                    _floorEffectHelper.Spawn(Player.Center.position, fartRadius, FartHoldingTime);
                    await UniTask.Delay(TimeSpan.FromSeconds(fartDuration), cancellationToken: cancellationToken);
                }
            }
        }
    }
}
