/*
 * Shows the friends leaderboard. On start it asks the `SteamLeaderboard` singleton to refresh
 * friend entries and subscribes to that cached collection. Every change copies the whole
 * collection into the virtual scroll view, or clears the view when the collection is empty. The
 * subscription lasts only as long as this object.
 */
using Cysharp.Threading.Tasks;
using ObservableCollections;
using R3;
using UnityEngine;

namespace Steam.UI
{
    public class FriendLeaderboardUI : MonoBehaviour
    {
        [SerializeField] private LeaderboardVirtualScrollView virtualScrollView;
        
        private void Start()
        {
            MonoSingleton<SteamLeaderboard>.Instance.RefreshFriendEntries().Forget();
            MonoSingleton<SteamLeaderboard>.Instance.CachedFriendLeaderboardEntries
                .ObserveChanged()
                .Subscribe(OnLeaderboardChanged)
                .AddTo(this);
        }

        /// <summary>
        /// The view is rebuilt from the full collection on every change, not patched from the
        /// single change.
        /// </summary>
        private void OnLeaderboardChanged(ObservableCollections.CollectionChangedEvent<LeaderboardEntry> e)
        {
            var list = MonoSingleton<SteamLeaderboard>.Instance.CachedFriendLeaderboardEntries;
            if (list.Count == 0)
            {
                virtualScrollView.ClearEntries();
                return;
            }
            
            var entries = new System.Collections.Generic.List<LeaderboardEntry>(list);
            virtualScrollView.SetEntries(entries);
        }
    }
}
