/*
 * Turns this player's critical hits on living entities into a fart cloud at the hit point. The
 * server detects the crit, then a client RPC has every client spawn the cloud through a shared
 * floor-effect helper, using the toxic prefab when the owner has toxic poison. Cloud ticks reach
 * OnFartTick, where only the server applies a poison stack lasting Duration to each living entity
 * inside.
 */
using System.Collections.Generic;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class SweetFart : Trait
    {
        private readonly LazyResource<GameObject> FartBombPrefab = new("Prefab/Fart");
        private readonly LazyResource<GameObject> ToxicFartBombPrefab = new("Prefab/ToxicFart");
        
        private Helpers.FloorEffectHelper _floorEffectHelper;
        private GroupFart _fartGroupFart;
        private GroupFart _toxicFartGroupFart;

        public override bool Weaved() => true;

        private float Duration
        {
            get => Data.Params[0];
        }

        private float FartHoldingTime
        {
            get => Data.Params[1];
        }

        protected override void OnRpcApply()
        {
            LivingEntityManager.OnServerDamageTaken += OnServerDamageTaken;
            
            var fartBombPrefab = FartBombPrefab.Value;
            var toxicFartBombPrefab = ToxicFartBombPrefab.Value;
            // If either prefab is missing, setup ends here and no helper is created.
            if (fartBombPrefab == null || toxicFartBombPrefab == null)
            {
                Debug.LogError($"FartBombPrefab is null");
                return;
            }
            
            _fartGroupFart = fartBombPrefab.GetComponent<GroupFart>();
            _toxicFartGroupFart = toxicFartBombPrefab.GetComponent<GroupFart>();
            // This is the initial variant; RpcSpawnFartBomb chooses again before each spawn.
            var groupFart = Owner.IsToxicPoison ? _toxicFartGroupFart : _fartGroupFart;
            _floorEffectHelper = Helpers.FloorEffectHelper.Create(OnFartTick, Player.AttackTargets,
                groupFart, delay: 0.5f, batchSize: 10, TraitCancellationToken);

        }

        private void OnServerDamageTaken(IDamageTaker taker, AttackEvent attackEvent)
        {
            if (!attackEvent.isCritical)
            {
                return;
            }

            if (attackEvent.attacker != Player)
            {
                return;
            }

            if (attackEvent.target is LivingEntity)
            {
                TriggerActivateTrait(false);
                // A zero hit position is treated as unset and falls back to the attacker's center.
                var position = attackEvent.position == Vector2.zero ? attackEvent.attacker.CenterPos : attackEvent.position;
                RpcSpawnFartBomb((Vector3)position);
            }
        }

        [ClientRpc]
        private void RpcSpawnFartBomb(Vector3 position)
        {
            if (!Owner)
            {
                return;
            }

            // The variant is read from the owner's current toxic state before each spawn.
            _floorEffectHelper.Effect = Owner.IsToxicPoison ? _toxicFartGroupFart : _fartGroupFart;
            _floorEffectHelper.Spawn(position, 1f, FartHoldingTime);
        }

        private void OnFartTick(IEnumerable<Entity> entities)
        {
            // Ticks reach every client, but poison is applied only on the server.
            if (!NetworkServer.active)
            {
                return;
            }
            
            foreach (var entity in entities)
            {
                if (entity is LivingEntity livingEntity)
                {
                    livingEntity.LastingEffectHolder.Add(new LastingEffects.PoisonStackEffect(Player, Duration));
                    // Fires once for every living entity poisoned in a tick.
                    TriggerActivateTraitServer(false);
                }
            }
            
        }

        protected override void OnRpcRemove()
        {
            _floorEffectHelper.Dispose();
            LivingEntityManager.OnServerDamageTaken -= OnServerDamageTaken;
        }
    }
}
