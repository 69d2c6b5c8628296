/*
 * Shows, as one pooled face icon per player, which other players can evolve each evolution trait
 * the local player holds. It runs only in the "GameMerge" scene. Start waits for the local player,
 * then hooks its trait add and remove events and the trait changes of every remote player listed
 * at that moment. _needPlayers maps each trait to an observable list of qualifying players. When a
 * trait key is added, this class subscribes to additions on that trait's list. Each added player
 * creates an icon or raises that player's count in _playerElementUI. Removals count icons down and
 * release them at zero. The title is shown only while an icon exists.
 */
using System;
using System.Collections.Generic;
using Mirror;
using ObservableCollections;
using R3;
using TMPro;
using Traits;
using UnityEngine;
using UnityEngine.SceneManagement;

public class NeedPlayersUI : MonoBehaviour
{
    [SerializeField] private TMP_Text title;
    [SerializeField] private NeedPlayerElementUI originalElementUI;

    /// <summary>
    /// Key is a local evolution trait; value is the remote players who can currently evolve it.
    /// </summary>
    private readonly ObservableDictionary<Trait, ObservableList<Player>> _needPlayers = new();
    /// <summary>
    /// The count is the number of trait lists the player appears in. A player listed under two
    /// traits has count 2, and the icon stays until both entries go.
    /// </summary>
    private readonly Dictionary<Player, (NeedPlayerElementUI element, int count)> _playerElementUI = new();
    /// <summary>
    /// One subscription per trait to additions on its player list, disposed when the trait key is
    /// removed.
    /// </summary>
    private readonly Dictionary<Trait, IDisposable> _traitSubscriptions = new();
    private readonly CompositeDisposable _disposables = new();
    /// <summary>
    /// Remote players already hooked, so they are not hooked twice and OnDestroy can unhook them.
    /// </summary>
    private readonly List<Player> _subscribedRemotePlayers = new();

    private Player _localPlayer;

    private async void Start()
    {
        // Hidden until the first icon appears; outside GameMerge it stays hidden.
        title.gameObject.SetActive(false);

        if (SceneManager.GetActiveScene().name != "GameMerge")
        {
            return;
        }

        try
        {
            // These observers are registered before the local trait events are hooked, so they see
            // every trait key that OnTraitAdded creates.
            _disposables.Add(_needPlayers.ObserveAdd().Subscribe(OnNeedTraitAdded).AddTo(this));
            _disposables.Add(_needPlayers.ObserveRemove().Subscribe(OnNeedTraitRemoved).AddTo(this));

            // Wait for local player to be available
            Player localPlayer = await PlayerManager.WaitForLocalPlayerAsync();
            _localPlayer = localPlayer;

            // If no local player is found, the map observers stay registered but no trait is ever
            // added.
            if (_localPlayer == null)
            {
                Debug.LogError("로컬 플레이어를 가져올 수 없습니다.");
                return;
            }

            _localPlayer.TraitHolder.OnTraitAddedEvent += OnTraitAdded;
            _localPlayer.TraitHolder.OnTraitRemovedEvent += OnTraitRemoved;

            // Remote players are hooked from the player list as it is at this point; this is the
            // only call.
            SubscribeToRemotePlayers();
            UpdateTitleVisibility();
        }
        catch (Exception ex)
        {
            Debug.LogError($"NeedPlayersUI Start 메서드에서 오류 발생: {ex}");
        }
    }

    private void SubscribeToRemotePlayers()
    {
        foreach (var networkPlayer in PlayerManager.Players)
        {
            if (networkPlayer == null)
            {
                continue;
            }

            var player = networkPlayer.Player;
            // The list shows other players only, so the local player is skipped.
            if (player == null || player == _localPlayer || _subscribedRemotePlayers.Contains(player))
            {
                continue;
            }

            player.TraitHolder.OnTraitAddedEvent += OnRemoteTraitChanged;
            player.TraitHolder.OnTraitRemovedEvent += OnRemoteTraitChanged;
            _subscribedRemotePlayers.Add(player);
        }
    }

    /// <summary>
    /// Any remote trait change drops players who can no longer evolve each trait, then rechecks
    /// every local trait in the temporary group to add new ones.
    /// </summary>
    private void OnRemoteTraitChanged(Trait changedTrait)
    {
        if (_localPlayer == null)
        {
            return;
        }

        foreach (var kvp in _needPlayers)
        {
            var trait = kvp.Key;
            var playerList = kvp.Value;

            // Walks backwards so that RemoveAt does not shift entries still to be visited. Since
            // only additions are observed, the count-down happens here directly.
            for (var i = playerList.Count - 1; i >= 0; i--)
            {
                var player = playerList[i];
                // Also drops entries whose bool conversion is false.
                if (!player || !player.TraitHolder.IsCanEvolution(trait.Data))
                {
                    playerList.RemoveAt(i);
                    if (CountDownPlayerElement(player))
                    {
                        UpdateTitleVisibility();
                    }
                }
            }
        }

        // Re-runs OnTraitAdded for the local temporary-group traits. It ignores non-evolution
        // traits and players already listed, so only newly eligible players are added.
        foreach (var trait in _localPlayer.TraitHolder.TraitGroups[(int)TraitType.Temporary].Traits)
        {
            OnTraitAdded(trait);
        }
    }

    private void OnDestroy()
    {
        // Matches Start: outside GameMerge nothing was subscribed, so there is nothing to undo.
        if (SceneManager.GetActiveScene().name != "GameMerge")
        {
            return;
        }

        if (_localPlayer != null)
        {
            _localPlayer.TraitHolder.OnTraitAddedEvent -= OnTraitAdded;
            _localPlayer.TraitHolder.OnTraitRemovedEvent -= OnTraitRemoved;
        }

        foreach (var player in _subscribedRemotePlayers)
        {
            if (player != null)
            {
                player.TraitHolder.OnTraitAddedEvent -= OnRemoteTraitChanged;
                player.TraitHolder.OnTraitRemovedEvent -= OnRemoteTraitChanged;
            }
        }

        _subscribedRemotePlayers.Clear();
        // Map observers are disposed before the map is cleared below, so clearing it reaches no
        // handlers here.
        _disposables.Dispose();
        foreach (var traitSubscription in _traitSubscriptions.Values)
        {
            traitSubscription.Dispose();
        }

        _traitSubscriptions.Clear();

        foreach (var kvp in _playerElementUI)
        {
            // Returns every icon still held to the pool.
            PoolManager.Release(kvp.Value.element.gameObject);
        }

        _needPlayers.Clear();
        _playerElementUI.Clear();
    }

    private void OnNeedTraitAdded(CollectionAddEvent<KeyValuePair<Trait, ObservableList<Player>>> e)
    {
        var trait = e.Value.Key;
        var playerList = e.Value.Value;

        // Guards against a second list subscription for the same trait.
        if (_traitSubscriptions.ContainsKey(trait))
        {
            return;
        }

        // Only additions are observed. OnRemoteTraitChanged and OnNeedTraitRemoved do the matching
        // count-downs themselves.
        var subscription = playerList.ObserveAdd().Subscribe(evt =>
        {
            var player = evt.Value;
            if (_playerElementUI.TryGetValue(player, out var data))
            {
                // The player already has an icon from another trait, so only the count rises.
                _playerElementUI[player] = (data.element, data.count + 1);
            }
            else
            {
                var elementUI = PoolManager.Get(originalElementUI, transform);
                elementUI.gameObject.SetActive(true);
                elementUI.SetPlayer(player);
                _playerElementUI.Add(player, (elementUI, 1));
                UpdateTitleVisibility();
            }
        });

        _traitSubscriptions.Add(trait, subscription);
    }

    private void OnNeedTraitRemoved(CollectionRemoveEvent<KeyValuePair<Trait, ObservableList<Player>>> e)
    {
        var trait = e.Value.Key;
        var playerList = e.Value.Value;

        if (_traitSubscriptions.TryGetValue(trait, out var subscription))
        {
            subscription.Dispose();
            _traitSubscriptions.Remove(trait);
        }

        var hasRemovedEntry = false;
        // Every player still in the removed trait's list loses one count. The title is refreshed
        // once, and only if an icon was released.
        foreach (var player in playerList)
        {
            hasRemovedEntry |= CountDownPlayerElement(player);
        }

        if (hasRemovedEntry)
        {
            UpdateTitleVisibility();
        }
    }

    /// <summary>
    /// Counts the player's element down by one trait and releases it at zero; true when released.
    /// </summary>
    private bool CountDownPlayerElement(Player player)
    {
        if (!_playerElementUI.TryGetValue(player, out var data))
        {
            return false;
        }

        // For example, a count of 2 drops to 1 and the icon stays; a count of 1 drops to 0 and the
        // icon is released.
        var newCount = data.count - 1;
        if (newCount <= 0)
        {
            PoolManager.Release(data.element.gameObject);
            _playerElementUI.Remove(player);
            return true;
        }

        _playerElementUI[player] = (data.element, newCount);
        return false;
    }

    private void OnTraitAdded(Trait trait)
    {
        // Only evolution-type traits are tracked, both here and in OnTraitRemoved.
        if (trait == null || trait.TraitType != TraitType.Evolution)
        {
            return;
        }

        // Ensure the list exists for this trait
        if (!_needPlayers.TryGetValue(trait, out var playerList))
        {
            playerList = new ObservableList<Player>();
            _needPlayers.Add(trait, playerList);
        }

        // Recheck all players instead of just adding new ones
        if (_localPlayer == null)
        {
            return;
        }

        foreach (var networkPlayer in PlayerManager.Players)
        {
            try
            {
                if (networkPlayer == null)
                {
                    Debug.LogWarning("Encountered null network player in PlayerManager.Players");
                    continue;
                }

                var player = networkPlayer.Player;
                if (player == _localPlayer)
                {
                    continue;
                }

                // A failed check for one player is logged and skips only that player; the loop
                // goes on to the rest.
                bool canEvolve;
                try
                {
                    canEvolve = player.TraitHolder.IsCanEvolution(trait.Data);
                }
                catch (ArgumentNullException ex)
                {
                    Debug.LogError(
                        $"ArgumentNullException when checking evolution for player {player.name}: {ex.Message}");
                    continue;
                }
                catch (Exception ex)
                {
                    Debug.LogError($"Exception when checking evolution for player {player.name}: {ex.Message}");
                    continue;
                }

                if (!canEvolve)
                {
                    continue;
                }

                // Only add if not already present
                bool contains;
                try
                {
                    contains = playerList.Contains(player);
                }
                catch (ArgumentNullException ex)
                {
                    // This exception is caught by the outer handler below, logged, and the loop
                    // continues.
                    throw new InvalidOperationException("Error checking if playerList contains player: " + ex.Message,
                        ex);
                }

                if (contains)
                {
                    continue;
                }

                playerList.Add(player);
                // The ping goes out only when a player is newly added, so repeated rechecks do not
                // ping again for players already listed.
                NetworkSingleton<PingManager>.Instance.PingTrait(trait.Data, TraitPingType.LocalTemp, _localPlayer);
            }
            catch (Exception ex)
            {
                Debug.LogError($"Exception processing network player: {ex.Message}");
            }
        }
    }

    private void OnTraitRemoved(Trait trait)
    {
        if (trait == null || trait.TraitType != TraitType.Evolution)
        {
            return;
        }

        // Removing the key triggers OnNeedTraitRemoved, which disposes the trait's list
        // subscription and counts down its players.
        _needPlayers.Remove(trait);
    }

    private void UpdateTitleVisibility()
    {
        title.gameObject.SetActive(_playerElementUI.Count > 0);
    }
}
