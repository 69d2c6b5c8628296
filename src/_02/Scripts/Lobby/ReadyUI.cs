/*
 * Lobby ready panel that keeps one ReadyElementUI row per player, keyed by PlayerId, and marks
 * rows from the lobby's ReadyPlayers set. Rows are created asynchronously after each player
 * finishes initializing, so ready events wait for their row to appear. After every change the
 * panel hides itself once all players are ready, and it reorders rows so ready ones come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using ObservableCollections;
using R3;
using UnityEngine;

namespace _02.Scripts.Lobby
{
    public class ReadyUI : MonoBehaviour
    {
        [SerializeField] private ReadyElementUI readyElementPrefab;
        private readonly Dictionary<int, ReadyElementUI> _readyElements = new();

        private async void Awake()
        {
            try
            {
                // Subscriptions start only after all players are known and the lobby singleton is
                // initialized. Destroying the panel cancels these waits, and the catch ends Awake
                // quietly.
                await PlayerManager.WaitForAllPlayersAsync(destroyCancellationToken);
                await NetworkSingleton<LobbyManager>.WaitForInitializeAsync(destroyCancellationToken);
                
                NetworkSingleton<LobbyManager>.Instance.ReadyPlayers.ObserveAdd()
                    .Subscribe(OnPlayerReady)
                    .AddTo(this);
                
                NetworkSingleton<LobbyManager>.Instance.ReadyPlayers.ObserveRemove()
                    .Subscribe(OnPlayerUnReady)
                    .AddTo(this);

                PlayerManager.OnPlayerAdded += OnPlayerAdded;
                PlayerManager.OnPlayerRemoved += OnPlayerRemoved;

                // These loops replay players and ready ids that existed before the subscriptions,
                // since those raised no events for this panel.
                foreach (var player in PlayerManager.Players)
                {
                    OnPlayerAdded(player);
                }

                foreach (var readyPlayer in NetworkSingleton<LobbyManager>.Instance.ReadyPlayers)
                {
                    // OnPlayerReady reads only Value, so the index passed here is not used.
                    OnPlayerReady(new ObservableCollections.CollectionAddEvent<int>(0, readyPlayer));
                }
            }
            catch (OperationCanceledException) { }
        }

        private void OnDestroy()
        {
            // The player events are static, so they are detached here. The R3 subscriptions end
            // through AddTo(this).
            PlayerManager.OnPlayerAdded -= OnPlayerAdded;
            PlayerManager.OnPlayerRemoved -= OnPlayerRemoved;
        }

        private async void OnPlayerReady(ObservableCollections.CollectionAddEvent<int> e)
        {
            try
            {
                // A ready id can arrive before its row exists, because OnPlayerAdded awaits player
                // initialization first. This waits until the row is added or the panel is
                // destroyed.
                await UniTask.WaitUntil(() => _readyElements.ContainsKey(e.Value), cancellationToken: destroyCancellationToken);
                _readyElements[e.Value].SetReady(true);

                UpdateUI();
            }
            catch (OperationCanceledException) { }
        }

        private void OnPlayerUnReady(ObservableCollections.CollectionRemoveEvent<int> e)
        {
            if (!_readyElements.TryGetValue(e.Value, out var element))
                return;
            
            element.SetReady(false);
            UpdateUI();
        }

        private void UpdateUI()
        {
            // Example: 3 players with 2 checked rows gives 3 > 2, so the panel stays active. With
            // 3 checked rows it hides.
            var isAnyNotReady = PlayerManager.PlayerCount > _readyElements.Count(x => x.Value.IsChecked.Value);
            gameObject.SetActive(isAnyNotReady);

            // Checked rows sort first (true before false), and each row is moved to the end in
            // turn, so checked rows finish before unchecked ones in sibling order.
            foreach (var (_, readyElementUI) in _readyElements.OrderByDescending(x => x.Value.IsChecked.Value))
            {
                readyElementUI.transform.SetAsLastSibling();
            }
        }

        private async void OnPlayerAdded(PlayerObjectController player)
        {
            if (!player)
            {
                Debug.LogWarning($"Player {player} is null");
                return;
            }
            
            await player.WaitForInitializeAsync(destroyCancellationToken);

            // The player may have left while initializing; no row is created then.
            if (!player || !PlayerManager.Players.Contains(player))
                return;
            
            ReadyElementUI readyElement = Instantiate(readyElementPrefab, transform);
            readyElement.gameObject.SetActive(true);
            _readyElements.Add(player.PlayerId, readyElement);
            UpdateUI();
        }

        private void OnPlayerRemoved(int playerId, int connectionId)
        {
            // Nothing to remove if this player's row was never added, for example if it was
            // removed while still initializing.
            if (!_readyElements.TryGetValue(playerId, out var element))
                return;
            Destroy(element.gameObject);
            _readyElements.Remove(playerId);
            UpdateUI();
        }
    }
}
