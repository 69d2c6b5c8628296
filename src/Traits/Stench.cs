/*
 * Spreads poison clouds while the player is dead. When a tombstone is created, a cloud spawns at
 * the player and then respawns every Tick minus 0.4 seconds at the tombstone item until the player
 * is alive again. Each cloud tick adds a poison stack to every living entity it reports, on the
 * server only. Owner.IsToxicPoison chooses between the toxic and normal prefabs, both at apply
 * time and before every respawn. The FloorEffectHelper built in apply is shared by the spawning
 * loop and disposed on removal.
 */
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class Stench : Trait
    {
        private Helpers.FloorEffectHelper _floorEffectHelper;
        private float PoisonTime => Data.Params[0];
        private float Range => Data.Params[1];
        private float Tick => Data.Params[2];

        private readonly LazyResource<GameObject> FartBombPrefab = new("Prefab/Fart");
        private readonly LazyResource<GameObject> ToxicFartBombPrefab = new("Prefab/ToxicFart");

        protected override void OnRpcApply()
        {
            Player.OnTombstoneInitialized += OnTombstoneInitialized;

            var prefab = Owner.IsToxicPoison ? ToxicFartBombPrefab.Value : FartBombPrefab.Value;

            if (prefab == null)
            {
                Debug.LogError($"FartBombPrefab is null");
                // If the prefab cannot be loaded, apply stops before the helper is created.
                return;
            }

            _floorEffectHelper = Helpers.FloorEffectHelper.Create(
                OnFartTick,
                Player.AttackTargets,
                prefab.GetComponent<GroupFart>(),
                0.5f, int.MaxValue, TraitCancellationToken);
        }

        private void OnFartTick(System.Collections.Generic.IEnumerable<Entity> entities)
        {
            if (!NetworkServer.active) return;

            foreach (var entity in entities)
            {
                if (entity is LivingEntity le)
                {
                    le.LastingEffectHolder.Add(new LastingEffects.PoisonStackEffect(Player, PoisonTime));
                }
            }
        }

        private void OnTombstoneInitialized(Tombstone tombstone)
        {
            // Passive traits get no tombstone clouds.
            if (TraitType == TraitType.Passive) return;
            
            PoisonAroundTombstoneAsync(tombstone).Forget();
        }

        private async UniTask PoisonAroundTombstoneAsync(Tombstone tombstone)
        {
            var fart = _floorEffectHelper.Spawn(Player.Center.position, Range, Tick);
            
            this.TriggerActivateTrait();

            while (Player.IsDead)
            {
                // Example: Tick 2 spaces spawns 1.6 seconds apart. A cancelled
                // TraitCancellationToken makes the delay throw, which ends the method before
                // deactivation and release.
                await UniTask.Delay(System.TimeSpan.FromSeconds(Tick - 0.4f), cancellationToken: TraitCancellationToken);

                var pos = tombstone.TombStoneItem.IsHeld
                    ? tombstone.TombStoneItem.Holder.transform.position
                    : tombstone.TombStoneItem.itemSpriteTransform.position;

                var prefab = Owner.IsToxicPoison ? ToxicFartBombPrefab.Value : FartBombPrefab.Value;
                _floorEffectHelper.Effect = prefab.GetComponent<GroupFart>();
                fart = _floorEffectHelper.Spawn(pos, Range, Tick);
            }

            this.TriggerDeactivateTrait();

            // Only the last spawned cloud is released here.
            if (fart != null)
            {
                PoolManager.Release(fart);
            }
        }

        protected override void OnRpcRemove()
        {
            Player.OnTombstoneInitialized -= OnTombstoneInitialized;
            _floorEffectHelper.Dispose();
        }

        /// <summary>
        /// Both overrides are empty, so the base versions are not called.
        /// </summary>
        protected override void OnEnabled()
        {
        }

        protected override void OnDisabled()
        {
        }
    }
}
