// Stand-in for Steamworks matchmaking: lobbies made in this process, held in memory, with Steam's callbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public enum RoomEnter
    {
        Success = 1, DoesntExist = 2, NotAllowed = 3, Full = 4, Error = 5, Banned = 6, Limited = 7, ClanDisabled = 8,
        CommunityBan = 9, MemberBlockedYou = 10, YouBlockedMember = 11, RateLimitExceeded = 15,
    }

    public static class SteamMatchmaking
    {
        internal enum LobbyType { Private, FriendsOnly, Public, Invisible }

        internal class Record
        {
            public SteamId Owner;
            public readonly List<SteamId> Members = new();
            public int MaxMembers;
            public LobbyType Type = LobbyType.Invisible;
            public bool Joinable = true;
            public readonly Dictionary<string, string> Data = new();
        }

        internal static readonly Dictionary<ulong, Record> Lobbies = new();
        static ulong _nextLobbyId = 109775241000000001UL;

        public static event Action<Result, Lobby> OnLobbyCreated;
        public static event Action<Lobby> OnLobbyEntered;
        public static event Action<Lobby> OnLobbyDataChanged;
        public static event Action<Lobby, Friend> OnLobbyMemberDataChanged;
        /// <summary>
        /// The member join, leave, disconnect, kick and ban events are never raised here, whereas
        /// Steam raises them as members come and go.
        /// </summary>
        public static event Action<Lobby, Friend> OnLobbyMemberJoined;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;
        public static event Action<Lobby, Friend> OnLobbyMemberDisconnected;
        public static event Action<Lobby, Friend, Friend> OnLobbyMemberKicked;
        public static event Action<Lobby, Friend, Friend> OnLobbyMemberBanned;

        public static LobbyQuery LobbyList => new LobbyQuery();

        // The lobby is owned by the local user and entered at once; it starts invisible, as Steam's does.
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            if (!SteamClient.IsValid) return Task.FromResult<Lobby?>(null);
            var lobby = new Lobby(_nextLobbyId++);
            var record = new Record { Owner = SteamClient.SteamId, MaxMembers = maxMembers };
            record.Members.Add(SteamClient.SteamId);
            Lobbies.Add(lobby.Id, record);
            // The returned task is complete at once and OnLobbyCreated and OnLobbyEntered wait for
            // RunCallbacks, whereas Facepunch's task waits for Steam's reply.
            SteamClient.Post(() => OnLobbyCreated?.Invoke(Result.OK, lobby));
            PostEntered(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }

        internal static void PostEntered(Lobby lobby) => SteamClient.Post(() => OnLobbyEntered?.Invoke(lobby));
        internal static void PostDataChanged(Lobby lobby) => SteamClient.Post(() => OnLobbyDataChanged?.Invoke(lobby));
    }
}

namespace Steamworks.Data
{
    public struct Lobby
    {
        public SteamId Id { get; internal set; }
        public Lobby(SteamId id) => Id = id;

        SteamMatchmaking.Record Record => SteamMatchmaking.Lobbies.TryGetValue(Id, out var r) ? r : null;

        public Friend Owner => new Friend(Record?.Owner ?? default);
        public IEnumerable<Friend> Members => Record?.Members.Select(m => new Friend(m)).ToArray() ?? Array.Empty<Friend>();
        public int MemberCount => Record?.Members.Count ?? 0;
        public int MaxMembers
        {
            get => Record?.MaxMembers ?? 0;
            set { if (IsOwnedBy(SteamClient.SteamId)) Record.MaxMembers = value; }
        }

        public bool IsOwnedBy(SteamId k) => Record != null && Record.Owner == k;

        public string GetData(string key) => Record != null && Record.Data.TryGetValue(key, out var v) ? v : "";

        public bool SetData(string key, string value)
        {
            if (!IsOwnedBy(SteamClient.SteamId)) return false;
            Record.Data[key] = value;
            SteamMatchmaking.PostDataChanged(this);
            return true;
        }

        public bool SetPublic() => SetType(SteamMatchmaking.LobbyType.Public);
        public bool SetPrivate() => SetType(SteamMatchmaking.LobbyType.Private);
        public bool SetFriendsOnly() => SetType(SteamMatchmaking.LobbyType.FriendsOnly);

        bool SetType(SteamMatchmaking.LobbyType type)
        {
            if (!IsOwnedBy(SteamClient.SteamId)) return false;
            Record.Type = type;
            return true;
        }

        public bool SetJoinable(bool b)
        {
            if (!IsOwnedBy(SteamClient.SteamId)) return false;
            Record.Joinable = b;
            return true;
        }

        public Task<RoomEnter> Join()
        {
            var record = Record;
            if (record == null) return Task.FromResult(RoomEnter.DoesntExist);
            if (!record.Members.Contains(SteamClient.SteamId))
            {
                if (!record.Joinable) return Task.FromResult(RoomEnter.NotAllowed);
                if (record.Members.Count >= record.MaxMembers) return Task.FromResult(RoomEnter.Full);
                record.Members.Add(SteamClient.SteamId);
            }
            SteamMatchmaking.PostEntered(this);
            return Task.FromResult(RoomEnter.Success);
        }

        // An empty lobby is gone, as on Steam.
        public void Leave()
        {
            var record = Record;
            if (record == null || !record.Members.Remove(SteamClient.SteamId)) return;
            if (record.Members.Count == 0) SteamMatchmaking.Lobbies.Remove(Id);
            else if (record.Owner == SteamClient.SteamId) record.Owner = record.Members[0];
        }

        public bool Refresh()
        {
            if (Record == null) return false;
            SteamMatchmaking.PostDataChanged(this);
            return true;
        }
    }

    // Finds the public, joinable lobbies of this process whose data match every filter.
    public struct LobbyQuery
    {
        List<KeyValuePair<string, string>> _keyValues;

        public LobbyQuery WithKeyValue(string key, string value)
        {
            _keyValues = new List<KeyValuePair<string, string>>(_keyValues ?? new()) { new(key, value) };
            return this;
        }

        public Task<Lobby[]> RequestAsync()
        {
            var filters = _keyValues ?? new();
            var found = SteamMatchmaking.Lobbies
                .Where(l => l.Value.Type == SteamMatchmaking.LobbyType.Public && l.Value.Joinable)
                .Where(l => filters.All(f => l.Value.Data.TryGetValue(f.Key, out var v) && v == f.Value))
                .Select(l => new Lobby(l.Key)).ToArray();
            return Task.FromResult(found.Length == 0 ? null : found);
        }
    }
}
