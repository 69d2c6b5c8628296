/*
 * Wraps a Steamworks lobby and exposes its string metadata as typed properties. A static cache
 * keyed by lobby id means `FromLobby` returns the same wrapper for the same lobby, with its handle
 * refreshed each time. `JoinLobby` waits for the network pool and joins only when the lobby is
 * available. A successful join goes to the lobby service. A failed join shows an error modal
 * chosen from the `RoomEnter` result, refreshes the lobby list and starts a 10-second timer. That
 * timer shows a timeout modal unless the modal's callback, `WaitAndLeave`, cancels it first.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Steamworks;
using Steamworks.Data;
using Versions;

namespace Steam
{
    public class SteamLobby
    {
        /// <summary>
        /// Cache of one wrapper per lobby id. `Initialize` clears it when the runtime initializes,
        /// so a play session starts empty even if static state is kept between sessions.
        /// </summary>
        private static readonly Dictionary<ulong, SteamLobby> Lobbies = new();

        /// <summary>
        /// Source for the pending timeout started after a failed join. It is null when no timeout
        /// is pending.
        /// </summary>
        private CancellationTokenSource _timeoutCts;

        private Lobby Lobby { get; set; }
        public string GameType { get { return Lobby.GetData("game_type"); } set { Lobby.SetData("game_type", value); } }
        public string OwnerName { get { return Lobby.GetData("owner_name"); } set { Lobby.SetData("owner_name", value); } }
        public string Version { get { return Lobby.GetData("version"); } set { Lobby.SetData("version", value); } }
        /// <summary>
        /// Flags are stored as "1" or "0". Any other value, including missing data, reads as false.
        /// </summary>
        public bool IsHavePassword { get { return Lobby.GetData("is_have_password") == "1"; } set { Lobby.SetData("is_have_password", value ? "1" : "0"); } }
        public bool IsGameStarted { get { return Lobby.GetData("game_started") == "1"; } set { Lobby.SetData("game_started", value ? "1" : "0"); } }
        public string LobbyCode { get { return Lobby.GetData("lobby_code"); } set { Lobby.SetData("lobby_code", value); } }
        public string LobbyUlid { get { return Lobby.GetData("lobby_ulid"); } set { Lobby.SetData("lobby_ulid", value); } }
        public string OwnerUserId { get { return Lobby.GetData("owner_userId"); } set { Lobby.SetData("owner_userId", value); } }
        /// <summary>
        /// Written as the location's text, or as the literal "null" when set to null, and read back
        /// through `TryParseFromString`.
        /// </summary>
        public NetPingLocation? PingLocation { get { return NetPingLocation.TryParseFromString(Lobby.GetData("npl")); } set { Lobby.SetData("npl", value?.ToString() ?? "null"); } }

        /// <summary>
        /// True once the member count reaches the maximum, for example 4 of 4.
        /// </summary>
        public bool IsFull => Lobby.MemberCount >= Lobby.MaxMembers;
        public bool IsVersionMatch => Version == Versions.Version.VersionString;
        /// <summary>
        /// A lobby is offered for joining only if it is not full, has exactly the local version
        /// string and has not started its game.
        /// </summary>
        public bool IsAvailable => !IsFull && IsVersionMatch && !IsGameStarted;
        public int MemberCount => Lobby.MemberCount;

        public int MaxMembers => Lobby.MaxMembers;
        public ulong Id => Lobby.Id;
        public Friend Owner => Lobby.Owner;
        public bool IsOwned => Lobby.IsOwnedBy(SteamClient.SteamId);
        public IEnumerable<Friend> Members => Lobby.Members;
        
        private SteamLobby(Lobby lobby)
        {
            Lobby = lobby;
        }

        public void MakePublic()
        {
            Lobby.SetPublic();
        }

        public void MakeFriendsOnly()
        {
            Lobby.SetFriendsOnly();
        }

        public void MakePrivate()
        {
            Lobby.SetPrivate();
        }

        public void SetJoinable(bool joinable)
        {
            Lobby.SetJoinable(joinable);
        }
        
        /// <summary>
        /// The id must match so the cache entry stays filed under the right key.
        /// </summary>
        public void UpdateLobby(Lobby lobby)
        {
            if (Lobby.Id != lobby.Id)
            {
                throw new InvalidOperationException("Cannot update lobby with different ID.");
            }
            Lobby = lobby;
        }
        
        /// <summary>
        /// If the lobby is not available, nothing is joined and no modal is shown. The 2-second
        /// delay runs in both cases, so awaiting callers always wait at least that long.
        /// </summary>
        public async UniTask JoinLobby()
        {
            await NetworkPoolManager.WaitUntilReady();
            if (IsAvailable) await JoinAsync();
            await UniTask.Delay(TimeSpan.FromSeconds(2.0));
        }
        
        private async UniTask JoinAsync()
        {
            RoomEnter result = await Lobby.Join();

            if (result == RoomEnter.Success)
            {
                // Only a `RoomEnter.Success` result counts as entered, and it hands the lobby to
                // the lobby service.
                SteamManager.Instance.LobbyService.OnLobbyEnteredHandler(Lobby);
            }
            else
            {
                // An earlier timeout is cancelled before a new one starts, so only one timeout
                // modal can fire. The yield gives the cancelled delay a frame to see the
                // cancellation. Exceptions from `Cancel` are ignored, and the source is always
                // disposed and cleared.
                if (_timeoutCts != null)
                {
                    try
                    {
                        _timeoutCts.Cancel();
                        await UniTask.Yield();
                    }
                    catch
                    {
                        // Ignore
                    }
                    finally
                    {
                        _timeoutCts?.Dispose();
                        _timeoutCts = null;
                    }
                }
            
                // Ten seconds from now the timeout modal appears, unless `WaitAndLeave` cancels
                // this token first.
                _timeoutCts = new CancellationTokenSource();
                QuitAfterTimeoutAsync(_timeoutCts.Token).Forget();
            
                // Each failure result maps to a modal text key, and any unlisted result uses the
                // unknown-error key. `WaitAndLeave` is passed as the modal's callback.
                ModalManager.ShowModal(result switch
                {
                    RoomEnter.DoesntExist => "Error_LobbyJoinDoesntExist",
                    RoomEnter.NotAllowed => "Error_LobbyJoinNotAllowed",
                    RoomEnter.Full => "Error_LobbyJoinFull",
                    RoomEnter.Error => "Error_LobbyJoinError",
                    RoomEnter.Banned => "Error_LobbyJoinBanned",
                    RoomEnter.Limited => "Error_LobbyJoinLimited",
                    RoomEnter.ClanDisabled => "Error_LobbyJoinClanDisabled",
                    RoomEnter.CommunityBan => "Error_LobbyJoinCommunityBan",
                    RoomEnter.MemberBlockedYou => "Error_LobbyJoinMemberBlockedYou",
                    RoomEnter.YouBlockedMember => "Error_LobbyJoinYouBlockedMember",
                    RoomEnter.RateLimitExceeded => "Error_LobbyJoinRateLimitExceeded",
                    _ => "Error_LobbyJoinErrorUnknown",
                }, WaitAndLeave, null);
                
                // The list refresh runs fire-and-forget, so the modal does not wait for it.
                SteamManager.Instance.LobbyService.RefreshLobbyListAsync().Forget();
            }
        }

        /// <summary>
        /// When no timeout exists, `!null ?? true` gives true, but `_timeoutCts?.Cancel()` then
        /// does nothing. An existing source is cancelled only if it was not already cancelled, then
        /// disposed and cleared.
        /// </summary>
        private void WaitAndLeave()
        {
            if (!_timeoutCts?.IsCancellationRequested ?? true) _timeoutCts?.Cancel();
            _timeoutCts?.Dispose();
            _timeoutCts = null;
        }

        /// <summary>
        /// The `true` argument makes the delay count real time, ignoring the time scale.
        /// `SuppressCancellationThrow` returns true on cancellation, and the method then exits
        /// without showing a modal.
        /// </summary>
        private async UniTaskVoid QuitAfterTimeoutAsync(CancellationToken token)
        {
            if (await UniTask.Delay(TimeSpan.FromSeconds(10), true, cancellationToken: token).SuppressCancellationThrow()) return;
            
            // The loading modal is hidden first so the timeout message is not left behind it.
            ModalManager.HideLoadingModal();
            ModalManager.ShowModal("Error_MessageTimeout", WaitAndLeave, null);
        }
        
        public void LeaveLobby()
        {
            Lobby.Leave();
        }
        
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Initialize()
        {
            Lobbies.Clear();
        }
        
        /// <summary>
        /// A known id returns the cached wrapper with its handle refreshed, which keeps per-lobby
        /// state such as the pending timeout. An unknown id creates a new wrapper and adds it to
        /// the cache.
        /// </summary>
        public static SteamLobby FromLobby(Lobby lobby)
        {
            if (Lobbies.TryGetValue(lobby.Id, out SteamLobby cachedSteamLobby))
            {
                cachedSteamLobby.UpdateLobby(lobby);
                return cachedSteamLobby;
            }
        
            SteamLobby steamLobby = new(lobby);
            Lobbies.Add(lobby.Id, steamLobby);
            return steamLobby;
        }
    }
}
