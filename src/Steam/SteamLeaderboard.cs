/*
 * Each public refresh passes one board name, one cache to fill, a fetch function and an optional
 * own-entry property to the shared RefreshAsync. RefreshAsync finds or creates the board, fetches
 * its rows, replaces the cache with them, and only then, if an own-entry property was given, looks
 * up the player's own row. The friends refresh passes null, so it never touches either own-entry
 * property. If Steam is down or the board lookup fails, nothing is changed, so the caches and own
 * entries keep whatever they held before.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using ObservableCollections;
using R3;
using Steamworks;

namespace Steam
{
    /// <summary>
    /// The clear-time leaderboards (every run, and runs by a full squad), cached for the leaderboard
    /// screens: the top entries, the friends' entries and the current player's own entry. A shorter
    /// time ranks higher. Without Steam the caches stay empty.
    /// </summary>
    [SingletonLifeTime(LifeTime.Application)]
    public class SteamLeaderboard : MonoSingleton<SteamLeaderboard>
    {
        /// <summary>
        /// Boards not yet on Steam are created on first refresh with ascending sort and
        /// time-in-seconds display, so both names get the same ranking rule.
        /// </summary>
        private const string ClearTimeBoard = "ClearTime";
        private const string FullSquadClearTimeBoard = "FullSquadClearTime";
        /// <summary>
        /// Number of rows asked for from the top of a board, starting at rank 1.
        /// </summary>
        private const int TopCount = 100;

        private readonly ReactiveProperty<LeaderboardEntry?> _currentPlayerEntry = new();
        private readonly ReactiveProperty<LeaderboardEntry?> _currentPlayerFullSquadEntry = new();

        public ObservableList<LeaderboardEntry> CachedGlobalLeaderboardEntries { get; } = new();
        public ObservableList<LeaderboardEntry> CachedFriendLeaderboardEntries { get; } = new();
        public ObservableList<LeaderboardEntry> CachedFullSquadLeaderboardEntries { get; } = new();
        public ReadOnlyReactiveProperty<LeaderboardEntry?> CurrentPlayerLeaderboardEntry => _currentPlayerEntry;
        public ReadOnlyReactiveProperty<LeaderboardEntry?> CurrentPlayerFullSquadLeaderboardEntry => _currentPlayerFullSquadEntry;

        public UniTask RefreshGlobalTopEntries() =>
            RefreshAsync(ClearTimeBoard, CachedGlobalLeaderboardEntries, x => x.GetScoresAsync(TopCount), _currentPlayerEntry);

        /// <summary>
        /// The friends list shares the ClearTime board but has no own-entry property to update.
        /// </summary>
        public UniTask RefreshFriendEntries() =>
            RefreshAsync(ClearTimeBoard, CachedFriendLeaderboardEntries, x => x.GetScoresFromFriendsAsync(), null);

        public UniTask RefreshFullSquadTopEntries() =>
            RefreshAsync(FullSquadClearTimeBoard, CachedFullSquadLeaderboardEntries, x => x.GetScoresAsync(TopCount),
                _currentPlayerFullSquadEntry);

        private static async UniTask RefreshAsync(string boardName, ObservableList<LeaderboardEntry> cache,
            Func<Steamworks.Data.Leaderboard, Task<Steamworks.Data.LeaderboardEntry[]>> getEntries,
            ReactiveProperty<LeaderboardEntry?> currentPlayer)
        {
            if (!SteamClient.IsValid) return;
            var board = await SteamUserStats.FindOrCreateLeaderboardAsync(boardName, LeaderboardSort.Ascending,
                LeaderboardDisplay.TimeSeconds);
            // A failed find leaves the cache untouched rather than emptying it.
            if (board == null) return;

            // Steam gives null rather than an empty array when there are no entries.
            var entries = await getEntries(board.Value) ?? Array.Empty<Steamworks.Data.LeaderboardEntry>();
            // The cache is replaced rather than merged, so rows from an earlier refresh never
            // linger.
            cache.Clear();
            cache.AddRange(entries.Select(LeaderboardEntry.FromSteamLeaderboardEntry));
            if (currentPlayer == null) return;

            // A range of 0 before and 0 after the user asks Steam for just the player's own row.
            var own = await board.Value.GetScoresAroundUserAsync(0, 0);
            // A null or empty result means the player has no score on this board, so the own entry
            // becomes null instead of keeping a stale row.
            currentPlayer.Value = own is { Length: > 0 } ? LeaderboardEntry.FromSteamLeaderboardEntry(own[0]) : null;
        }
    }
}
