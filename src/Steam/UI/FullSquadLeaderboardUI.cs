/*
 * Shows the full-squad leaderboard. It refreshes the top entries from the `SteamLeaderboard`
 * singleton and mirrors the cached collection into the virtual scroll view. It also watches the
 * current player's entry: when one exists, a pinned row shows it and the list area shrinks to make
 * room. Both subscriptions end when this object is destroyed.
 */
using Cysharp.Threading.Tasks;
using ObservableCollections;
using R3;
using UnityEngine;
using LeaderboardEntry = Steam.LeaderboardEntry;

namespace Steam.UI
{
    public class FullSquadLeaderboardUI : MonoBehaviour
    {
        [SerializeField] private LeaderboardVirtualScrollView virtualScrollView;
        [SerializeField] private RectTransform rectTransform;
        
        [SerializeField] private LeaderboardEntryUI currentPlayerEntryUI;
        
        private void Start()
        {
            // The refresh runs fire-and-forget. Results arrive through the collection subscription
            // below.
            MonoSingleton<SteamLeaderboard>.Instance.RefreshFullSquadTopEntries().Forget();
            
            MonoSingleton<SteamLeaderboard>.Instance.CachedFullSquadLeaderboardEntries
                .ObserveChanged()
                .Subscribe(OnLeaderboardChanged)
                .AddTo(this);
            
            MonoSingleton<SteamLeaderboard>.Instance.CurrentPlayerFullSquadLeaderboardEntry
                .Subscribe(OnCurrentPlayerEntryChanged)
                .AddTo(this);
        }

        /// <summary>
        /// Each change copies the whole cached collection. An empty collection clears the view
        /// instead.
        /// </summary>
        private void OnLeaderboardChanged(ObservableCollections.CollectionChangedEvent<LeaderboardEntry> e)
        {
            var list = MonoSingleton<SteamLeaderboard>.Instance.CachedFullSquadLeaderboardEntries;
            if (list.Count == 0)
            {
                virtualScrollView.ClearEntries();
                return;
            }
            
            var entries = new System.Collections.Generic.List<LeaderboardEntry>(list);
            virtualScrollView.SetEntries(entries);
        }

        /// <summary>
        /// With an entry, the pinned row is shown and the list rect moves up by 50 and becomes 100
        /// units shorter through its `sizeDelta` height of -100. That leaves a 100-unit band at the
        /// bottom for the pinned row. Without an entry, the position and `sizeDelta` height go back
        /// to 0, and the width is kept in both cases.
        /// </summary>
        private void OnCurrentPlayerEntryChanged(LeaderboardEntry? entry)
        {
            currentPlayerEntryUI.LeaderboardEntry.Value = entry;
            currentPlayerEntryUI.gameObject.SetActive(entry.HasValue);
            if (entry.HasValue)
            {
                rectTransform.localPosition = new Vector3(0, 50, 0);
                rectTransform.anchoredPosition = new Vector2(0, 50);
                rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, -100);
            }
            else
            {
                rectTransform.localPosition = Vector3.zero;
                rectTransform.anchoredPosition = Vector2.zero;
                rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, 0);
            }
        }
    }
}
