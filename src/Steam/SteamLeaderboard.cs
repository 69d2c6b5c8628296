using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using ObservableCollections;
using R3;
using Steamworks;

namespace Steam
{
    /// <summary>
    /// Reads the clear-time leaderboards (every party, and full squads) from Steam and keeps the last
    /// read entries, plus the current player's own entry, for the leaderboard screens.
    /// </summary>
    public class SteamLeaderboard : MonoSingleton<SteamLeaderboard>
    {
        private const string GlobalLeaderboardName = "ClearTime";
        private const string FullSquadLeaderboardName = "ClearTime_FullSquad";
        private const int TopEntryCount = 100;

        public ObservableList<LeaderboardEntry> CachedGlobalLeaderboardEntries { get; } = new();
        public ObservableList<LeaderboardEntry> CachedFriendLeaderboardEntries { get; } = new();
        public ObservableList<LeaderboardEntry> CachedFullSquadLeaderboardEntries { get; } = new();
        public ReactiveProperty<LeaderboardEntry?> CurrentPlayerLeaderboardEntry { get; } = new();
        public ReactiveProperty<LeaderboardEntry?> CurrentPlayerFullSquadLeaderboardEntry { get; } = new();

        public async UniTask RefreshGlobalTopEntries()
        {
            var leaderboard = await FindLeaderboard(GlobalLeaderboardName);
            if (leaderboard is not { } board) return;
            Replace(CachedGlobalLeaderboardEntries, await board.GetScoresAsync(TopEntryCount));
            CurrentPlayerLeaderboardEntry.Value = Own(await board.GetScoresAroundUserAsync(0, 0));
        }

        public async UniTask RefreshFriendEntries()
        {
            var leaderboard = await FindLeaderboard(GlobalLeaderboardName);
            if (leaderboard is not { } board) return;
            Replace(CachedFriendLeaderboardEntries, await board.GetScoresFromFriendsAsync());
        }

        public async UniTask RefreshFullSquadTopEntries()
        {
            var leaderboard = await FindLeaderboard(FullSquadLeaderboardName);
            if (leaderboard is not { } board) return;
            Replace(CachedFullSquadLeaderboardEntries, await board.GetScoresAsync(TopEntryCount));
            CurrentPlayerFullSquadLeaderboardEntry.Value = Own(await board.GetScoresAroundUserAsync(0, 0));
        }

        // Shorter clear times rank higher.
        private static async UniTask<Steamworks.Data.Leaderboard?> FindLeaderboard(string name) =>
            SteamClient.IsValid
                ? await SteamUserStats.FindOrCreateLeaderboardAsync(name, LeaderboardSort.Ascending, LeaderboardDisplay.TimeSeconds)
                : null;

        // Steam gives null for a board with no entries.
        private static void Replace(ObservableList<LeaderboardEntry> list, Steamworks.Data.LeaderboardEntry[] entries)
        {
            list.Clear();
            if (entries == null) return;
            var converted = new List<LeaderboardEntry>();
            foreach (var entry in entries) converted.Add(LeaderboardEntry.FromSteamLeaderboardEntry(entry));
            list.AddRange(converted);
        }

        private static LeaderboardEntry? Own(Steamworks.Data.LeaderboardEntry[] entries) =>
            entries is { Length: > 0 } ? LeaderboardEntry.FromSteamLeaderboardEntry(entries[0]) : null;
    }
}
