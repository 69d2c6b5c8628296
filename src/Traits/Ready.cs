/*
 * Marks a player as ready in the lobby and keeps that state in sync. On the server it registers a
 * player-removed handler and adds the player to the lobby ready list. From then on, any ready
 * button the player picks up is dropped again. On clients it attaches an effect that never
 * expires, and on the owner's client it makes every spawned ready button unavailable. Removal,
 * destruction or the player leaving undoes these hooks, and a player who leaves is also taken off
 * the ready list.
 */
using Cysharp.Threading.Tasks;
using Data.Items;
using Data.Map;
using DG.Tweening;
using CyvaVan.Util;
using Mirror;
using ObservableCollections;
using R3;
using System;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Pool;

namespace Traits
{
    public partial class Ready : PermanentTrait
    {
        /// <summary>
        /// Keeps the controller from apply time, so the removal handler and cleanup can still reach
        /// the player.
        /// </summary>
        private PlayerObjectController _cachedPlayer;

        /// <summary>
        /// Set only after the client effect is created, so removal disposes an effect only if one
        /// was made.
        /// </summary>
        private bool _isReady = false;
        private Effect _effect;

        private static readonly LazyAddressable<GameObject> ParticleSystem = new("ReadyEffect");
        
        /// <summary>
        /// Unsubscribing here as well keeps the static PlayerManager event and the item holder from
        /// calling into a destroyed trait; each reference is checked because the player may already
        /// be gone.
        /// </summary>
        private void OnDestroy()
        {
            PlayerManager.OnPlayerRemoved -= OnPlayerRemoved;

            if (_cachedPlayer && _cachedPlayer.Player && _cachedPlayer.Player.ItemHolder)
            {
                _cachedPlayer.Player.ItemHolder.OnHoldEvent -= OnHoldEvent;
            }
        }

        private void OnPlayerRemoved(int id, int connectionId)
        {
            // PlayerManager raises this for every player, so other players' removals are ignored.
            if (id != _cachedPlayer.PlayerId) return;

            _cachedPlayer.Player.TraitHolder.RemoveAllTraitLocal();
            _cachedPlayer.Player.ItemHolder.OnHoldEvent -= OnHoldEvent;

            UnReadyPlayer(_cachedPlayer);
        }

        protected override void OnCmdPermanentApply()
        {
            // Removing the handler first means repeated applies leave exactly one subscription.
            PlayerManager.OnPlayerRemoved -= OnPlayerRemoved;
            PlayerManager.OnPlayerRemoved += OnPlayerRemoved;
            
            _cachedPlayer = Player.PlayerObjectController;
            ReadyPlayer(_cachedPlayer);
            _cachedPlayer.Player.ItemHolder.OnHoldEvent += OnHoldEvent;
        }

        protected override void OnRpcPermanentApply()
        {
            _cachedPlayer = Player.PlayerObjectController;
            
            if(_cachedPlayer == null)
                throw new ArgumentNullException(nameof(_cachedPlayer));
            
            if(_cachedPlayer.Player == null)
                throw new ArgumentNullException(nameof(_cachedPlayer.Player));
            
            _effect = EffectManager.Instance.CreateEffect(ParticleSystem.Value, _cachedPlayer.Player.Center.position, Quaternion.identity, followTarget: _cachedPlayer.Player.Center.gameObject);
            // Infinite duration keeps the effect alive until OnRpcPermanentRemove disposes it.
            _effect.SetDuration(float.PositiveInfinity);
            _isReady = true;
            
            // Only the client that owns this trait disables its ready buttons; other clients only
            // show the effect.
            if (LocalPlayer.Player.TraitHolder != Owner)
                return;
            
            foreach (Item item in ReadyButtonSpawner.Instance.SpawnedReadyButtons)
            {
                item.IsAvailable = false;
            }
        }

        protected override void OnRpcPermanentRemove()
        {
            if (_isReady)
            {
                _effect?.Dispose();
            }
            
            PlayerManager.OnPlayerRemoved -= OnPlayerRemoved;
            
            if (_cachedPlayer && _cachedPlayer.Player && _cachedPlayer.Player.ItemHolder)
            {
                _cachedPlayer.Player.ItemHolder.OnHoldEvent -= OnHoldEvent;
            }

            _isReady = false;
        }

        private void OnHoldEvent(object sender, ItemEventArgs e)
        {
            // Only the server drops the item, so the drop happens once and not on every client.
            if (!NetworkServer.active) return;
            
            Item item = e.Item;
            
            // While ready, a held ready button is dropped again at once.
            if (item.id == "Item_ReadyButton")
            {
                item.Drop();
            }
        }

        protected override void OnEnabled()
        {
        }

        protected override void OnDisabled()
        {
        }

        [ServerCallback]
        private void UnReadyPlayer(PlayerObjectController player)
        {
            if (!NetworkServer.active) return;
            
            if (LobbyManager.IsExist) LobbyManager.Instance.ServerRemoveReadyPlayer(player);
        }

        [ServerCallback]
        private void ReadyPlayer(PlayerObjectController player)
        {
            // Ready-list changes are made only on the server; when no LobbyManager exists, only
            // the activation trigger runs.
            if (!NetworkServer.active) return;

            if (LobbyManager.IsExist) LobbyManager.Instance.ServerAddReadyPlayer(player.PlayerId);
            this.TriggerActivateTraitServer(true);
        }
    }
}
