// Stand-in for Steamworks user stats: achievements and leaderboards of the local user, kept in memory.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public enum LeaderboardSort { Ascending = 1, Descending = 2 }
    public enum LeaderboardDisplay { Numeric = 1, TimeSeconds = 2, TimeMilliSeconds = 3 }

    public static class SteamUserStats
    {
        internal static readonly HashSet<string> Achieved = new();
        internal static readonly Dictionary<string, LeaderboardSort> Boards = new();
        internal static readonly Dictionary<string, List<LeaderboardEntry>> Scores = new();

        public static bool StoreStats() => SteamClient.IsValid;

        public static Task<Leaderboard?> FindOrCreateLeaderboardAsync(string name, LeaderboardSort sort, LeaderboardDisplay display)
        {
            // display is ignored here, though Steam stores it with a new board.
            if (!Boards.ContainsKey(name)) { Boards[name] = sort; Scores[name] = new List<LeaderboardEntry>(); }
            return Later<Leaderboard?>(new Leaderboard(name));
        }

        // Steam answers a leaderboard query later, through its callback (SteamClient.RunCallbacks).
        internal static Task<T> Later<T>(T answer)
        {
            var done = new TaskCompletionSource<T>();
            SteamClient.Post(() => done.SetResult(answer));
            return done.Task;
        }
    }
}

namespace Steamworks.Data
{
    public struct Achievement
    {
        public string Identifier { get; }
        public Achievement(string name) => Identifier = name;
        public bool State => SteamUserStats.Achieved.Contains(Identifier);

        public bool Trigger(bool apply = true)
        {
            // Any identifier is taken here; Steam refuses names the app does not define.
            SteamUserStats.Achieved.Add(Identifier);
            return !apply || SteamUserStats.StoreStats();
        }
    }

    public struct LeaderboardEntry
    {
        public Friend User;
        public int GlobalRank;
        public int Score;
        public int[] Details;
    }

    public struct LeaderboardUpdate
    {
        public int Score;
        public bool Changed;
        public int NewGlobalRank;
        public int OldGlobalRank;
    }

    // One entry per user (here, the local one); ranks follow the board's sort order.
    public struct Leaderboard
    {
        public string Name { get; }
        internal Leaderboard(string name) => Name = name;

        List<LeaderboardEntry> Entries => SteamUserStats.Scores[Name];
        public int EntryCount => Entries.Count;

        // Keeps the user's best score, as Steam's KeepBest upload does.
        public Task<LeaderboardUpdate?> SubmitScoreAsync(int score, int[] details = null)
        {
            // The update is returned at once, not through RunCallbacks as the lookups here are;
            // Steam sends it by callback.
            var entries = Entries;
            int index = entries.FindIndex(e => e.User.IsMe);
            int oldRank = index < 0 ? 0 : entries[index].GlobalRank;
            bool better = index < 0 || (SteamUserStats.Boards[Name] == LeaderboardSort.Ascending ? score < entries[index].Score : score > entries[index].Score);
            if (better)
            {
                var entry = new LeaderboardEntry { User = new Friend(SteamClient.SteamId), Score = score, Details = details ?? new int[0] };
                if (index < 0) entries.Add(entry); else entries[index] = entry;
                Rank();
            }
            int newRank = entries.First(e => e.User.IsMe).GlobalRank;
            return Task.FromResult<LeaderboardUpdate?>(new LeaderboardUpdate { Score = score, Changed = better, NewGlobalRank = newRank, OldGlobalRank = oldRank });
        }

        void Rank()
        {
            var sorted = SteamUserStats.Boards[Name] == LeaderboardSort.Ascending ? Entries.OrderBy(e => e.Score) : Entries.OrderByDescending(e => e.Score);
            var ranked = sorted.Select((e, i) => { e.GlobalRank = i + 1; return e; }).ToList();
            Entries.Clear();
            Entries.AddRange(ranked);
        }

        public Task<LeaderboardEntry[]> GetScoresAsync(int count, int offset = 1) =>
            Result(Entries.Skip(offset - 1).Take(count));

        public Task<LeaderboardEntry[]> GetScoresAroundUserAsync(int start = -10, int end = 10)
        {
            int me = Entries.FindIndex(e => e.User.IsMe);
            if (me < 0) return Result(Enumerable.Empty<LeaderboardEntry>());
            int from = System.Math.Max(0, me + start);
            return Result(Entries.Skip(from).Take(me + end - from + 1));
        }

        public Task<LeaderboardEntry[]> GetScoresFromFriendsAsync() => Result(Entries);

        // Steam gives null when there is no entry.
        static Task<LeaderboardEntry[]> Result(IEnumerable<LeaderboardEntry> entries)
        {
            var array = entries.ToArray();
            return SteamUserStats.Later(array.Length == 0 ? null : array);
        }
    }
}
