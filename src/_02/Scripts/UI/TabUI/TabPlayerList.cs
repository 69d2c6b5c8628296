/*
 * Keeps one pooled TabPlayer row per player, keyed by player id and ordered by ascending id.
 * Players already known are added in Awake after the add and remove handlers are hooked. Later
 * changes arrive through PlayerManager's static events, which are unhooked in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;
using ZLinq;

namespace _02.Scripts.UI.TabUI
{
    public class TabPlayerList: MonoBehaviour
    {
        [SerializeField] private TabPlayer tabPlayerPrefab;
        private readonly Dictionary<int, TabPlayer> _tabPlayers = new();
        
        private void Awake()
        {
            PlayerManager.OnPlayerAdded += OnPlayerAdded;
            PlayerManager.OnPlayerRemoved += OnPlayerRemoved;

            foreach (var player in PlayerManager.Players)
            {
                AddPlayer(player);
            }
        }
        
        private void AddPlayer(PlayerObjectController player)
        {
            // Null or destroyed controllers are skipped.
            if (!player)
                return;
            
            var TabPlayerUI = PoolManager.Get(tabPlayerPrefab, tabPlayerPrefab.transform.parent);
            TabPlayerUI.Player.Value = player.Player;
            TabPlayerUI.gameObject.SetActive(true);
            // Dictionary.Add throws if a row for this id already exists.
            _tabPlayers.Add(player.PlayerId, TabPlayerUI);
            
            // Moving each row to the end in id order rebuilds the sibling order, so ids 3, 1, 2
            // are shown as 1, 2, 3. Removal needs no reordering, because the remaining rows keep
            // their relative order.
            foreach (var tab in _tabPlayers.OrderBy(x => x.Key))
            {
                tab.Value.transform.SetAsLastSibling();
            }
        }
        
        private void OnPlayerAdded(PlayerObjectController player)
        {
            AddPlayer(player);
        }
        
        private void OnPlayerRemoved(int id, int connectionId)
        {
            // Ids without a row are ignored.
            if (!_tabPlayers.TryGetValue(id, out var tabPlayerUI))
                return;

            PoolManager.Release(tabPlayerUI);
            _tabPlayers.Remove(id);
        }
        
        private void OnDestroy()
        {
            PlayerManager.OnPlayerAdded -= OnPlayerAdded;
            PlayerManager.OnPlayerRemoved -= OnPlayerRemoved;
        }
    }
}
