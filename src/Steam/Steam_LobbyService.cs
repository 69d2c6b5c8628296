/*
 * Tracks the local player's Steam lobby through a LobbyState observable and CurrentLobby, which
 * are kept in step: None with no lobby, Joining while a host or join is pending, InLobby once a
 * lobby is held. HostLobby, JoinLobby and JoinPrivateLobby start only from None. Steamworks
 * callbacks, subscribed in the constructor and removed in Dispose, then move the state forward on
 * entry and back to None when the local user or the host leaves or disconnects. LeaveLobby sets a
 * flag so those callbacks do not reset the state a second time. Public lobby lists come from
 * GetLobbiesAsync, which only matches unstarted lobbies whose lobby_code is "0".
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using Scripts.Util;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using ZLinq;

namespace Steam
{
    /// <summary>
    /// Reads as the pending-or-held lobby phase; every public entry point refuses to start unless
    /// the value is None.
    /// </summary>
    public enum LobbyState
    {
        None,
        Joining,
        InLobby
    }

    public sealed class LobbyService : IDisposable
    {
        /// <summary>
        /// Belongs to the single invite-metadata wait in progress; a new invite cancels the
        /// previous wait so only the latest invite can lead to a join.
        /// </summary>
        private CancellationTokenSource _metadataCts;

        public SteamLobby CurrentLobby { get; private set; }
        public Observable<LobbyState> LobbyState { get; } = new(Steam.LobbyState.None);
        public LobbyHostOptions HostOptions { get; private set; }

        /// <summary>
        /// Holds the last list fetched by RefreshLobbyListAsync; the constructor's initial fetch
        /// does not store its result here.
        /// </summary>
        private SteamLobby[] Lobbies { get; set; } = Array.Empty<SteamLobby>();

        /// <summary>
        /// Drops overlapping refresh calls instead of queuing them.
        /// </summary>
        private bool _isRefreshingLobbyList;
        /// <summary>
        /// True only inside LeaveLobby, so the member-leave and disconnect handlers do not reset
        /// the state or raise OnLobbyLeaved a second time for a leave this class started.
        /// </summary>
        private bool _isLeavingLobby;

        public event Action<SteamLobby> OnLobbyCreated;
        public event Action<SteamLobby> OnLobbyEntered;
        public event Action<SteamLobby[]> OnLobbyListRefreshed;
        public event Action OnLobbyLeaved;

        /// <summary>
        /// Subscribes to static Steam events, so the instance stays reachable from them until
        /// Dispose is called.
        /// </summary>
        public LobbyService()
        {
            SteamMatchmaking.OnLobbyCreated += OnLobbyCreatedHandler;
            SteamMatchmaking.OnLobbyEntered += OnLobbyEnteredHandler;
            SteamMatchmaking.OnLobbyDataChanged += OnLobbyDataChangedHandler;
            SteamMatchmaking.OnLobbyMemberBanned += OnLobbyMemberBannedHandler;
            SteamMatchmaking.OnLobbyMemberDisconnected += OnLobbyMemberDisconnectedHandler;
            SteamMatchmaking.OnLobbyMemberJoined += OnLobbyMemberJoinedHandler;
            SteamMatchmaking.OnLobbyMemberLeave += OnLobbyMemberLeaveHandler;
            SteamMatchmaking.OnLobbyMemberKicked += OnLobbyMemberKickedHandler;
            SteamMatchmaking.OnLobbyMemberDataChanged += OnLobbyMemberDataChangedHandler;
            SteamFriends.OnGameLobbyJoinRequested += OnGameLobbyJoinRequestedHandler;

            // Both calls start work without awaiting it. The lobby fetch's result is discarded,
            // and timeouts show no modal.
            SteamNetworkingUtils.WaitForPingDataAsync(300);
            GetLobbiesAsync().Forget();
        }

        /// <summary>
        /// Unsubscribes first so no Steam callback reaches this instance while it is being torn
        /// down. It leaves the lobby only if the Steam client is still valid.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribe from Steam events
            SteamMatchmaking.OnLobbyCreated -= OnLobbyCreatedHandler;
            SteamMatchmaking.OnLobbyEntered -= OnLobbyEnteredHandler;
            SteamMatchmaking.OnLobbyDataChanged -= OnLobbyDataChangedHandler;
            SteamMatchmaking.OnLobbyMemberBanned -= OnLobbyMemberBannedHandler;
            SteamMatchmaking.OnLobbyMemberDisconnected -= OnLobbyMemberDisconnectedHandler;
            SteamMatchmaking.OnLobbyMemberJoined -= OnLobbyMemberJoinedHandler;
            SteamMatchmaking.OnLobbyMemberLeave -= OnLobbyMemberLeaveHandler;
            SteamMatchmaking.OnLobbyMemberKicked -= OnLobbyMemberKickedHandler;
            SteamMatchmaking.OnLobbyMemberDataChanged -= OnLobbyMemberDataChangedHandler;
            SteamFriends.OnGameLobbyJoinRequested -= OnGameLobbyJoinRequestedHandler;

            // Dispose CancellationTokenSource
            _metadataCts?.Cancel();
            _metadataCts?.Dispose();
            _metadataCts = null;

            // Handle lobby leaving
            if (CurrentLobby != null && SteamClient.IsValid)
            {
                CurrentLobby.LeaveLobby();
                CurrentLobby = null;
            }
        }

        /// <summary>
        /// Shows a loading modal and fetches with the timeout modal enabled, then stores the result
        /// and raises OnLobbyListRefreshed. The finally block hides the modal and clears the flag
        /// even if the fetch throws.
        /// </summary>
        public async UniTask RefreshLobbyListAsync()
        {
            if (_isRefreshingLobbyList)
            {
                return;
            }
            _isRefreshingLobbyList = true;

            try
            {
                ModalManager.ShowLoadingModal("UI_ModalLoadingLobbies");
                Lobbies = await GetLobbiesAsync(true);
                OnLobbyListRefreshed?.Invoke(Lobbies);
            }
            finally
            {
                _isRefreshingLobbyList = false;
                ModalManager.HideLoadingModal();
            }
        }

        /// <summary>
        /// Lobby data for an invited lobby may not be loaded yet, so the join waits for its
        /// metadata before checking whether the game has started.
        /// </summary>
        private void OnGameLobbyJoinRequestedHandler(Lobby lobby, SteamId id)
        {
            WaitForMetadataAsync(lobby).Forget();
        }

        /// <summary>
        /// Subscribes a handler and requests lobby data, then waits up to five seconds for that
        /// lobby's data to arrive. Cancellation by a newer invite returns silently. A timeout shows
        /// an error instead of joining. The handler is always removed in finally.
        /// </summary>
        private async UniTask WaitForMetadataAsync(Lobby lobby)
        {
            // Cancel any ongoing metadata wait
            _metadataCts?.Cancel();
            _metadataCts?.Dispose();
            _metadataCts = new CancellationTokenSource();
            var token = _metadataCts.Token;

            bool isMetadataAvailable = false;
            // Captures both the target lobby and the flag; data events for any other lobby are
            // ignored.
            void HandleDataChanged(Lobby refreshedLobby)
            {
                if (refreshedLobby.Id != lobby.Id)
                {
                    return;
                }
                isMetadataAvailable = true;
            }

            // Subscribe to the lobby data changed event
            SteamMatchmaking.OnLobbyDataChanged += HandleDataChanged;

            try
            {
                // The reply arrives through OnLobbyDataChanged, which is why the handler is
                // subscribed before this call.
                lobby.Refresh();

                // Wait until metadata is available or timeout occurs
                await UniTask.WaitUntil(() => isMetadataAvailable, cancellationToken: token)
                    .Timeout(TimeSpan.FromSeconds(5));
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (TimeoutException)
            {
                ModalManager.ShowModal("Error_SteamLobbySearchTimeout");
                return;
            }
            finally
            {
                SteamMatchmaking.OnLobbyDataChanged -= HandleDataChanged;
            }

            var steamLobby = SteamLobby.FromLobby(lobby);
            if (steamLobby.IsGameStarted)
                ModalManager.ShowModal("Error_LobbyGameAlreadyStarted");
            else
                steamLobby.JoinLobby();
        }

        /// <summary>
        /// A successful creation is handled by HostLobby's awaited result. Here, only a failure
        /// resets the state and shows the numeric Steam result code in the error message.
        /// </summary>
        private void OnLobbyCreatedHandler(Result result, Lobby lobby)
        {
            if (result == Result.OK)
            {
                return;
            }
            ResetLobbyState();
            ModalManager.ShowModal(LanguageManager.Text("Error_SteamLobbyCreateFailed").Format((int)result));
        }

        /// <summary>
        /// Moves the state through Joining to InLobby. JoinLobby and JoinPrivateLobby check for
        /// this after their awaits to tell whether entry succeeded.
        /// </summary>
        public void OnLobbyEnteredHandler(Lobby lobby)
        {
            LobbyState.Value = Steam.LobbyState.Joining;

            // Update or initialize lobby
            var newLobby = SteamLobby.FromLobby(lobby);
            // The `!=` comparison uses SteamLobby's own equality, so re-entering a lobby already
            // held skips reinitialisation.
            if (CurrentLobby != newLobby)
            {
                InitializeLobby(newLobby);
            }

            LobbyState.Value = Steam.LobbyState.InLobby;

            OnLobbyEntered?.Invoke(newLobby);
        }

        /// <summary>
        /// Replaces CurrentLobby only when the change concerns the lobby currently held and it
        /// reports the game as started; all other data changes are ignored here.
        /// </summary>
        private void OnLobbyDataChangedHandler(Lobby lobby)
        {
            var newLobby = SteamLobby.FromLobby(lobby);
            newLobby.UpdateLobby(lobby);
            if (CurrentLobby is not null && CurrentLobby.Id == newLobby.Id)
            {
                if (newLobby.IsGameStarted)
                {
                    CurrentLobby = newLobby;
                }
            }
        }

        private static void OnLobbyMemberBannedHandler(Lobby lobby, Friend member, Friend admin)
        {
            ModalManager.ShowModal("Error_NotImplementedYet");
        }

        /// <summary>
        /// Records a statistic when the local user or the host disconnects. Then, like the leave
        /// handler, it resets the state and raises OnLobbyLeaved only for those two members.
        /// </summary>
        private void OnLobbyMemberDisconnectedHandler(Lobby lobby, Friend member)
        {
            if (member.Id == SteamClient.SteamId) // Current user disconnected
                StatisticCollector.Collect("lobbyLeft", new
                {
                    ulid = lobby.GetData("lobby_ulid"),
                    ownerId = lobby.GetData("owner_userId"),
                    membersTotal = lobby.MemberCount,
                    type = "disconnected",
                    self = member.Id == lobby.Owner.Id
                });
            else if (member.Id == lobby.Owner.Id) // Host disconnected
                StatisticCollector.Collect("lobbyLeft", new
                {
                    ulid = lobby.GetData("lobby_ulid"),
                    ownerId = lobby.GetData("owner_userId"),
                    membersTotal = lobby.MemberCount,
                    type = "hostDisconnected",
                    self = false
                });
            // Skips other members, the case of no lobby being held, and disconnects caused by our
            // own LeaveLobby.
            if ((
                    member.Id != SteamClient.SteamId   // Current user disconnected
                    && member.Id != lobby.Owner.Id)    // Host disconnected
                || CurrentLobby is null
                || _isLeavingLobby)
                return;

            ResetLobbyState();
            OnLobbyLeaved?.Invoke();
        }

        /// <summary>
        /// Records a statistic only when the joining member is the local user.
        /// </summary>
        private static void OnLobbyMemberJoinedHandler(Lobby lobby, Friend member)
        {
            if (member.Id != SteamClient.SteamId)
                return;
            StatisticCollector.Collect("lobbyJoined", new
            {
                ulid = lobby.GetData("lobby_ulid"),
                ownerId = lobby.GetData("owner_userId"),
                membersTotal = lobby.MemberCount,
                maxMembers = lobby.MaxMembers
            });
        }

        private static void OnLobbyMemberKickedHandler(Lobby lobby, Friend member, Friend admin)
        {
            // Nothing to do
        }

        private static void OnLobbyMemberDataChangedHandler(Lobby steamLobby, Friend member)
        {
            // Nothing to do
        }

        /// <summary>
        /// Same rule as the disconnect handler, without the statistic: only the local user or the
        /// host leaving ends the lobby for this client.
        /// </summary>
        private void OnLobbyMemberLeaveHandler(Lobby lobby, Friend member)
        {
            var leavingSelf = member.Id == SteamClient.SteamId;
            var hostLeft = member.Id == lobby.Owner.Id;

            if ((leavingSelf || hostLeft) &&
                CurrentLobby is not null &&
                !_isLeavingLobby)
            {
                ResetLobbyState();
                OnLobbyLeaved?.Invoke();
            }
        }

        /// <summary>
        /// Requires the None state and an initialised Steam client. It waits for the network pool,
        /// creates the lobby with the network manager's connection limit, then writes the lobby
        /// metadata. On failure it resets the state.
        /// </summary>
        public async UniTask HostLobby(LobbyHostOptions options)
        {
            // This runs before the guards, so it happens even when hosting is refused.
            Achievements.ACH_VIP.Unlock();
            if (LobbyState.Value != Steam.LobbyState.None)
            {
                Debug.LogWarning("Lobby creation or joining is already in progress.");
                return;
            }

            if (!SteamManager.Instance.IsInitialized)
            {
                return;
            }

            ModalManager.ShowLoadingModal("UI_ModalCreatingRoom");

            await NetworkPoolManager.WaitUntilReady();
            LobbyState.Value = Steam.LobbyState.Joining;

            if (!options.IsPublic)
            {
                // A private lobby gets a unique six-digit code; a public lobby keeps whatever
                // Password the caller set.
                string password = await GeneratePassword.Generate(6);
                options.Password = password;
            }
            HostOptions = options;

            var lobby = await SteamMatchmaking.CreateLobbyAsync(CustomNetworkManager.Instance.maxConnections);

            if (lobby is { } validLobby)
            {
                var steamLobby = SteamLobby.FromLobby(validLobby);
                InitializeLobby(steamLobby);

                // Awaited before LocalPingLocation is read below.
                await SteamNetworkingUtils.WaitForPingDataAsync(300);

                steamLobby.GameType = "eddy";
                steamLobby.OwnerName = SteamClient.Name;
                steamLobby.OwnerUserId = SteamClient.SteamId.ToString();
                steamLobby.Version = Versions.Version.VersionString;
                steamLobby.PingLocation = SteamNetworkingUtils.LocalPingLocation;
                steamLobby.IsGameStarted = false;
                steamLobby.LobbyUlid = Ulid.NewUlid().ToString();
                // "0" marks a public lobby, which GetLobbiesAsync lists. A private lobby is found
                // only by JoinPrivateLobby searching for its exact code.
                steamLobby.LobbyCode = options.IsPublic ? "0" : options.Password;

                steamLobby.SetJoinable(false);
                OnLobbyCreated?.Invoke(steamLobby);
            }
            else
            {
                // Handle lobby creation failure
                ResetLobbyState();
                ModalManager.ShowModal("Error_SteamLobbyCreateFailed");
            }

            ModalManager.HideLoadingModal();
        }

        /// <summary>
        /// Returns an empty array when Steam is not initialised, when the query yields null, or
        /// when it times out after five seconds. The error modal for a timeout appears only if the
        /// caller asks for it; other exceptions propagate.
        /// </summary>
        public static async UniTask<SteamLobby[]> GetLobbiesAsync(bool withTimeoutModal = false)
        {
            if (!SteamManager.Instance.IsInitialized)
            {
                return Array.Empty<SteamLobby>();
            }

            try
            {
                await SteamNetworkingUtils.WaitForPingDataAsync(300);
                var result = await SteamMatchmaking.LobbyList
                    .WithKeyValue("game_type", "eddy")
                    .WithKeyValue("game_started", "0")
                    .WithKeyValue("lobby_code", "0")
                    .RequestAsync()
                    .AsUniTask()
                    .Timeout(TimeSpan.FromSeconds(5));

                // Converts each matching Lobby with SteamLobby.FromLobby.
                return result == null
                    ? Array.Empty<SteamLobby>()
                    : result.Select(SteamLobby.FromLobby).ToArray();
            }
            catch (TimeoutException)
            {
                if (withTimeoutModal)
                    ModalManager.ShowModal("Error_SteamLobbySearchTimeout");
            }

            return Array.Empty<SteamLobby>();
        }

        /// <summary>
        /// Together with ResetLobbyState, this is how CurrentLobby and LobbyState stay paired.
        /// </summary>
        private void InitializeLobby(SteamLobby lobby)
        {
            CurrentLobby = lobby;
            LobbyState.Value = Steam.LobbyState.InLobby;
        }

        private void ResetLobbyState()
        {
            CurrentLobby = null;
            LobbyState.Value = Steam.LobbyState.None;
        }

        /// <summary>
        /// Does nothing without a lobby or while already leaving. It records a statistic and
        /// leaves; errors are only logged. The finally block always resets the state, raises
        /// OnLobbyLeaved, loads the "NewMenu" scene and clears GameOverHandler.
        /// </summary>
        public void LeaveLobby()
        {
            if (CurrentLobby == null)
                return;
            if (_isLeavingLobby)
                return;

            // Set before leaving so any member-leave callback raised meanwhile is skipped.
            // Callbacks that arrive after the finally block find CurrentLobby null and also skip.
            _isLeavingLobby = true;
            try
            {
                StatisticCollector.Collect("lobbyLeft", new
                {
                    ulid = CurrentLobby.LobbyUlid,
                    ownerId = CurrentLobby.OwnerUserId,
                    membersTotal = CurrentLobby.MemberCount,
                    type = "manual",
                    self = CurrentLobby.IsOwned
                });
                CurrentLobby.LeaveLobby();
            }
            catch (Exception ex)
            {
                Debug.LogError($"Error leaving lobby: {ex.Message}");
            }
            finally
            {
                _isLeavingLobby = false;
                ResetLobbyState();
                OnLobbyLeaved?.Invoke();
                SceneLoader.LoadScene("NewMenu", true);
                GameOverHandler.Clear();
            }
        }

        /// <summary>
        /// Searches "eddy" lobbies by the exact code, rejects one whose game has started, and
        /// otherwise joins it. Every failure path returns the state to None.
        /// </summary>
        public async UniTask JoinPrivateLobby(string code)
        {
            if (LobbyState.Value != Steam.LobbyState.None)
            {
                Debug.LogWarning("Lobby creation or joining is already in progress.");
                return;
            }

            if (!SteamManager.Instance.IsInitialized)
            {
                return;
            }

            ModalManager.ShowLoadingModal("UI_ModalJoiningRoom");

            try
            {
                LobbyState.Value = Steam.LobbyState.Joining;
                // Records the code as the password so the rest of the client knows this is a
                // private session.
                HostOptions = new LobbyHostOptions { IsPublic = false, Password = code };
                var lobbies = await SteamMatchmaking.LobbyList
                    .WithKeyValue("game_type", "eddy")
                    .WithKeyValue("lobby_code", code)
                    .RequestAsync()
                    .AsUniTask()
                    .Timeout(TimeSpan.FromSeconds(5));

                if (lobbies is { Length: > 0 })
                {
                    // The length check guarantees a match, so the first lobby is used; if several
                    // share a code, only the first is tried.
                    var lobby = SteamLobby.FromLobby(lobbies.FirstOrDefault());
                    if (lobby.IsGameStarted)
                    {
                        ModalManager.ShowModal("Error_LobbyGameAlreadyStarted");
                        ResetLobbyState();
                    }
                    else
                    {
                        await lobby.JoinLobby();
                        // Still Joining means OnLobbyEnteredHandler did not move the state to
                        // InLobby, so the attempt is treated as failed.
                        if (LobbyState.Value == Steam.LobbyState.Joining)
                        {
                            ResetLobbyState();
                        }
                    }
                }
                else
                {
                    ModalManager.ShowModal("Error_LobbyNotFound");
                    ResetLobbyState();
                }
            }
            catch (TimeoutException)
            {
                ModalManager.ShowModal("Error_SteamLobbySearchTimeout");
                ResetLobbyState();
            }
            finally
            {
                ModalManager.HideLoadingModal();
            }
        }

        /// <summary>
        /// Joins a lobby the caller already has, such as one from the public list. It follows the
        /// same guard and Joining-to-InLobby check as JoinPrivateLobby but runs no search and no
        /// started-game check.
        /// </summary>
        public async UniTask JoinLobby(SteamLobby lobby)
        {
            if (LobbyState.Value != Steam.LobbyState.None)
            {
                Debug.LogWarning("Lobby creation or joining is already in progress.");
                return;
            }

            if (!SteamManager.Instance.IsInitialized)
            {
                return;
            }

            ModalManager.ShowLoadingModal("UI_ModalJoiningRoom");
            LobbyState.Value = Steam.LobbyState.Joining;
            HostOptions = new LobbyHostOptions { IsPublic = true, Password = null };
            try
            {
                await lobby.JoinLobby();
                if (LobbyState.Value == Steam.LobbyState.Joining)
                {
                    ResetLobbyState();
                }
            }
            finally
            {
                ModalManager.HideLoadingModal();
            }
        }
    }
}
