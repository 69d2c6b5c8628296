// Stand-in for Steamworks (Facepunch API): the local client, one signed-in user, app ownership, friends.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Steamworks.Data;

[assembly: InternalsVisibleTo("Game.Tests")]

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public struct AppId
    {
        public uint Value;
        public static implicit operator AppId(uint value) => new AppId { Value = value };
        public static implicit operator uint(AppId id) => id.Value;
        public override string ToString() => Value.ToString();
    }

    public static class SteamClient
    {
        static readonly List<Action> Pending = new();

        public static bool IsValid { get; private set; }
        /// <summary>
        /// A fixed id and name, where Facepunch gives the signed-in user's.
        /// </summary>
        public static SteamId SteamId => 76561197960265729UL;
        public static string Name => "Player";

        /// <summary>
        /// appid and asyncCallbacks are ignored: callbacks run only when RunCallbacks is called,
        /// while Facepunch with asyncCallbacks pumps them itself.
        /// </summary>
        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            if (IsValid) throw new Exception("Calling SteamClient.Init but is already initialized");
            IsValid = true;
        }

        // Callbacks are delivered here, in the order Steam posted them.
        public static void RunCallbacks()
        {
            if (!IsValid) return;
            var batch = Pending.ToArray();
            Pending.Clear();
            foreach (var callback in batch) callback();
        }

        public static void Shutdown()
        {
            IsValid = false;
            Pending.Clear();
        }

        internal static void Post(Action callback) => Pending.Add(callback);
    }

    public static class SteamApps
    {
        static readonly HashSet<uint> Owned = new();

        // Nothing is owned here; only a test may say otherwise.
        public static bool IsSubscribedToApp(AppId appid) => Owned.Contains(appid.Value);

        internal static void SetSubscribedForTest(AppId appid, bool subscribed)
        {
            if (subscribed) Owned.Add(appid.Value); else Owned.Remove(appid.Value);
        }
    }

    public struct Friend
    {
        public SteamId Id;
        public Friend(SteamId steamid) => Id = steamid;
        public bool IsMe => Id == SteamClient.SteamId;
        public string Name => IsMe ? SteamClient.Name : "[unknown]";
        public Task<bool> RequestInfoAsync() => Task.FromResult(true);
        /// <summary>
        /// A blank 64×64 image; Facepunch loads the user's avatar.
        /// </summary>
        public Task<Image?> GetMediumAvatarAsync() => Task.FromResult<Image?>(new Image { Width = 64, Height = 64, Data = new byte[64 * 64 * 4] });
    }

    public static class SteamFriends
    {
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;

        /// <summary>
        /// Does nothing; Facepunch opens the store overlay.
        /// </summary>
        public static void OpenStoreOverlay(AppId id) { }
    }
}

namespace Steamworks.Data
{
    public enum Result { None = 0, OK = 1, Fail = 2, NoConnection = 3, Timeout = 16, LimitExceeded = 25 }

    public struct Image
    {
        public uint Width;
        public uint Height;
        public byte[] Data;
    }
}
