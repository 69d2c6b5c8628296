/*
 * Spawns a networked vault beside the owner after a short delay and carries its stored resource
 * amount across floor changes and overworld door transitions. On either transition the server
 * records the amount and removes the vault. It then waits for the next floor-ready or map-ready
 * signal to respawn the vault and restore the amount. Subscriptions are made on apply and released
 * on remove. Removal also calls TakeResource with any amount still inside before removing the
 * vault.
 */
using System;
using Cysharp.Threading.Tasks;
using Floor;
using CyvaVan.Util;
using CyvaVan.Util.Event;
using CyvaVan.Util.Singleton;
using Mirror;
using R3;
using UnityEngine;

namespace Traits
{
    public class PiggyBank : Trait
    {
        private readonly LazyAddressable<GameObject> _spawnEffectPrefab = "ItemSpawnEffect";
        private readonly LazyResource<Vault> _vaultPrefab = "Network/Items/Enviourment/PiggyBank";
        private Vault _vault;
        private IDisposable _floorSubscription;
        /// <summary>
        /// Holds the vault's amount between removal and respawn; it is reset to 0 once restored.
        /// </summary>
        private int _savedResourceAmount;

        protected override void OnCmdApply()
        {
            SpawnPiggyAsync().Forget();
            this.TriggerActivateTraitServer(true);

            SubscribeToFloorChange();
            SubscribeToOverworldDoor();
        }

        private void SubscribeToFloorChange()
        {
            if (Underworld.Instance == null)
                return;

            _floorSubscription?.Dispose();
            // Skip(1) drops the first value the floor stream emits, so only later floor changes
            // trigger a respawn.
            _floorSubscription = Underworld.Instance.CurrentFloor.Skip(1).Subscribe(_ => OnFloorChanged());
        }

        private void SubscribeToOverworldDoor()
        {
            // Remove first to prevent duplicate subscription
            MapProductionDirector.OnDoorEntered -= OnOverworldDoorEntered;
            MapProductionDirector.OnDoorEntered += OnOverworldDoorEntered;
        }

        private void OnOverworldDoorEntered()
        {
            if (!NetworkServer.active)
                return;

            if (_vault != null)
            {
                // The amount must be read before Remove, after which the reference is cleared.
                _savedResourceAmount = _vault.ResourceAmount.Value;
                _vault.Item.Remove();
                RpcCreateRemoveEffect();
                _vault = null;
            }

            // Remove first to prevent duplicate subscription
            MapProductionDirector.OnMapReady -= RespawnVault;
            // The respawn waits for the map-ready signal instead of happening immediately.
            MapProductionDirector.OnMapReady += RespawnVault;
        }

        [ClientRpc]
        private void RpcCreateRemoveEffect()
        {
            if (!Player)
                return;

            NetworkSingleton<EffectManager>.Instance.CreateEffect(_spawnEffectPrefab.Value, Player.transform.position);
        }

        private void OnFloorChanged()
        {
            if (!NetworkServer.active)
                return;

            if (_vault != null)
            {
                _savedResourceAmount = _vault.ResourceAmount.Value;
                _vault.Item.Remove();
                RpcCreateRemoveEffect();
                _vault = null;
            }

            // RespawnVault unsubscribes itself from both ready signals when it runs.
            Underworld.Instance.FloorReadyEvent += RespawnVault;
        }

        private void RespawnVault()
        {
            if (Underworld.Instance != null)
                Underworld.Instance.FloorReadyEvent -= RespawnVault;
            MapProductionDirector.OnMapReady -= RespawnVault;
            SpawnPiggyAsync().Forget();
        }

        async UniTask SpawnPiggyAsync()
        {
            // The 0.6 s wait uses the trait's cancellation token, so a cancellation during the
            // wait skips the spawn.
            await UniTask.WaitForSeconds(0.6f, cancellationToken: TraitCancellationToken);
            // The effect is created before the server check, so it runs wherever this method runs;
            // only the vault spawn is server-only.
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_spawnEffectPrefab.Value, Player.transform.position);
            if (!NetworkServer.active)
                return;
            _vault = NetworkPoolManager.Get(_vaultPrefab.Value, Player.transform.position, Quaternion.identity);
            _vault.SetOwner(Player);

            // The amount is restored both in the synced value and by RPC, then the save is cleared
            // so a later spawn starts empty.
            if (_savedResourceAmount > 0)
            {
                _vault.ResourceAmount.Value = _savedResourceAmount;
                _vault.RpcSetResourceAmount(_savedResourceAmount);
                _savedResourceAmount = 0;
            }
        }

        protected override void OnCmdRemove()
        {
            this.TriggerDeactivateTraitServer();

            _floorSubscription?.Dispose();
            _floorSubscription = null;

            if (Underworld.Instance != null)
                Underworld.Instance.FloorReadyEvent -= RespawnVault;

            MapProductionDirector.OnDoorEntered -= OnOverworldDoorEntered;
            MapProductionDirector.OnMapReady -= RespawnVault;

            if (_vault == null)
                return;

            // Any remaining amount is taken out before the vault is removed.
            if (_vault.ResourceAmount.Value > 0)
                _vault.TakeResource(_vault.ResourceAmount.Value);

            _vault.Item.Remove();
            _vault = null;
        }
    }
}
