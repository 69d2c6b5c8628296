/*
 * Carriable vault item that links a Vault's resources to player actions and nearby ore collectors.
 * Picking it up disables its own collector and makes each smash by the holding player call
 * TakeResource(-1) on the vault; dropping or grounding undoes this. When a player grounds it
 * inside another active ore collector's area, it feeds that collector its needed amount one unit
 * at a time. Every change refreshes the vault's collector session with the current resource
 * amount.
 */
using Cysharp.Threading.Tasks;
using ItemDetector;
using UnityEngine;
using System;
using Entities.Traits;
using Mirror;
using ZLinq;

namespace _02.Scripts.Entity.Item
{
    public class VaultItem : ItemEventBehaviour, IPoolDespawn
    {
        private ItemDetector.ItemCollector _itemCollector;
        private Vault _vault;
        
        /// <summary>
        /// Player whose smash event is subscribed; cleared on drop, grounding, destroy and despawn.
        /// </summary>
        private global::Player _currentPlayer;

        /// <summary>
        /// Components are cached here, so the pickup, drop and grounding handlers assume Start has
        /// already run.
        /// </summary>
        private void Start()
        {
            _vault = GetComponent<Vault>();
            _itemCollector = GetComponent<ItemDetector.ItemCollector>();
        }

        protected override void OnPickup(object sender, ItemEventArgs e)
        {
            base.OnPickup(sender, e);
            
            _itemCollector.enabled = false;
            _vault.UpdateCollectorSession(_vault.ResourceAmount.Value);
            
            if (e.ItemHolder.CurrentEntity is not global::Player player)
                return;
            
            _currentPlayer = player;
            player.Attack.OnSmashEvent += OnPlayerSmashEvent;
        }
        
        private void OnPlayerSmashEvent()
        {
            _vault.TakeResource(-1);
            _vault.UpdateCollectorSession(_vault.ResourceAmount.Value);
        }

        protected override void OnDrop(object sender, ItemEventArgs e)
        {
            base.OnDrop(sender, e);
            
            _itemCollector.enabled = true;
            _vault.UpdateCollectorSession(_vault.ResourceAmount.Value);
            
            if (e.ItemHolder.CurrentEntity is not global::Player player)
                return;
            
            player.Attack.OnSmashEvent -= OnPlayerSmashEvent;
            _currentPlayer = null;
        }

        protected override void OnGrounded(object sender, ItemEventArgs e)
        {
            base.OnGrounded(sender, e);

            _itemCollector.enabled = true;
            _vault.UpdateCollectorSession(_vault.ResourceAmount.Value);

            // A non-player holder returns here, so no collector transfer happens.
            if (e.ItemHolder.CurrentEntity is not global::Player player)
                return;

            player.Attack.OnSmashEvent -= OnPlayerSmashEvent;
            _currentPlayer = null;
            
            foreach (ItemCollector itemCollector in ItemCollector.ActivatedItemCollectors)
            {
                if (itemCollector is not OreCollector oreCollector)
                    continue;

                // Picks the first active ore collector whose detector contains the item and that
                // is not the vault's own, then stops.
                if (!oreCollector.Detector.CheckItemPosition(Item.transform.position) ||
                    oreCollector == _vault.Collector) continue;

                TakeResourceAsync(oreCollector.NeededAmount, oreCollector).Forget();
                break;
            }
        }

        /// <summary>
        /// Takes one unit every 0.03 seconds, passing the collector's detector center, then waits a
        /// second; NeededAmount 10 takes about 1.3 seconds. The vault's collector is re-enabled
        /// only if no player has picked the item up in the meantime.
        /// </summary>
        private async UniTaskVoid TakeResourceAsync(int requiredAmount, OreCollector oreCollector)
        {
            _itemCollector.enabled = false;
            
            for (int i = 0; i < requiredAmount; i++)
            {
                _vault.TakeResource(1, oreCollector.Detector.Center);
                await UniTask.Delay(TimeSpan.FromSeconds(0.03f));
            }
            await UniTask.Delay(TimeSpan.FromSeconds(1));
            
            if (_currentPlayer == null)
                _itemCollector.enabled = true;
            _vault.UpdateCollectorSession(_vault.ResourceAmount.Value);
        }
        
        private void UnsubscribePlayer()
        {
            if (_currentPlayer == null)
                return;

            _currentPlayer.Attack.OnSmashEvent -= OnPlayerSmashEvent;
            _currentPlayer = null;
        }

        private void OnDestroy()
        {
            UnsubscribePlayer();
        }

        public void OnDespawned()
        {
            UnsubscribePlayer();
        }
    }
}
