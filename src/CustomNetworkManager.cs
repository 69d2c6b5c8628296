/*
 * Extends Mirror's network manager to tie sessions to Steam lobbies and to rebroadcast Mirror's
 * lifecycle callbacks as static events. Creating a lobby makes it public and joinable and starts a
 * host. Entering someone else's lobby starts a client aimed at the owner's id, and leaving the
 * lobby stops whichever side is running. In the other direction, stopping the client, host or
 * server leaves the lobby, and a client disconnect also clears game-over state and returns to the
 * menu scene. Most overrides call the base method first, raise the matching event, then refresh
 * the tracking context.
 */
using System;
using System.Threading;
using Steam;
using Mirror;
using UnityEngine;

public class CustomNetworkManager : NetworkManager
{
    /// <summary>
    /// Null when Mirror's singleton is missing or is a different NetworkManager subclass, since the
    /// cast uses as.
    /// </summary>
    public static CustomNetworkManager Instance => singleton as CustomNetworkManager;
    public static bool IsLoaded => Instance != null && Instance.isNetworkActive;
    public static void SetDisconnectNormally() => DisconnectEventHandler.IsDisconnectedNormally = true;

    public static void RunOnLoaded(Action action, CancellationToken cancellationToken) =>
        RunOnLoadedAsync(action, cancellationToken);

    /// <summary>
    /// Runs the action at once on the calling thread without waiting for any load, and skips it
    /// only if the token is already cancelled at call time.
    /// </summary>
    static void RunOnLoadedAsync(Action action, CancellationToken cancellationToken)
    {
        Debug.LogWarning("RunOnLoadedAsync is deprecated. Use " +
                         "<color=cyan>PlayerManager.OnLocalPlayerLoaded</color> instead.");
        if (cancellationToken.IsCancellationRequested) return;
        action();
    }

    public string nextSceneName;

    #region NetworkManager
    public override void Start()
    {
        base.Start();
        // Lobby handlers are subscribed only when Steam is initialized by the time this Start
        // runs; otherwise lobby events never reach this manager.
        if (SteamManager.Instance.IsInitialized)
        {
            SteamManager.Instance.LobbyService.OnLobbyCreated += OnSteamLobbyCreated;
            SteamManager.Instance.LobbyService.OnLobbyEntered += OnSteamLobbyEntered;
            SteamManager.Instance.LobbyService.OnLobbyLeaved += OnSteamLobbyLeaved;
        }
    }
    
    private void OnSteamLobbyCreated(SteamLobby lobby)
    {
        lobby.MakePublic();
        lobby.SetJoinable(true);
        StartHost();
    }

    private void OnSteamLobbyEntered(SteamLobby lobby)
    {
        // The owner already started a host in OnSteamLobbyCreated, so entering its own lobby must
        // not also start a client; an already active server is skipped for the same reason.
        if (SteamManager.Instance.LobbyService.CurrentLobby?.IsOwned == true)
            return;
        if (NetworkServer.active)
            return;
        // The address is the owner's id as a string, not a host name, and StartClient connects
        // using whatever networkAddress holds.
        networkAddress = lobby.Owner.Id.ToString();
        StartClient();
    }

    private void OnSteamLobbyLeaved()
    {
        if (NetworkServer.active)
            singleton.StopHost();
        if (NetworkClient.active)
            singleton.StopClient();
    }
    #endregion

    #region NetworkManager

    public static event Action OnServerStartEvent;
    public static event Action<NetworkConnectionToClient> OnServerClientConnectedEvent;
    public static event Action<NetworkConnectionToClient> OnServerClientReadyEvent;
    public static event Action<NetworkConnectionToClient> OnServerClientDisconnectingEvent;
    public static event Action OnClientStartEvent;
    public static event Action OnClientStopEvent;
    public static event Action OnClientConnectEvent;
    public static event Action OnClientDisconnectEvent;
    public static event Action OnClientSceneChangedEvent;
    
    public override void OnStopClient()
    {
        base.OnStopClient();
        OnClientStopEvent?.Invoke();
        SteamManager.Instance.LobbyService.LeaveLobby();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Reset for each session, so any later disconnect counts as abnormal unless
        // SetDisconnectNormally runs before it.
        DisconnectEventHandler.IsDisconnectedNormally = false;
        OnClientStartEvent?.Invoke();
        TrackingHelper.UpdateContext();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        OnServerStartEvent?.Invoke();
        TrackingHelper.UpdateContext();
    }

    public override void OnClientConnect()
    {
        base.OnClientConnect();
        OnClientConnectEvent?.Invoke();
        TrackingHelper.UpdateContext();
    }

    public override void OnClientDisconnect()
    {
        base.OnClientDisconnect();
        // Lobby errors are swallowed so that the game-over clear, the menu load and the event
        // below still run.
        try
        {
            SteamManager.Instance.LobbyService.LeaveLobby();
        }
        catch (Exception) { }
        GameOverHandler.Clear();
        
        if (!DisconnectEventHandler.IsDisconnectedNormally)
        {
            Debug.Log("Disconnected from server.");
            SceneLoader.LoadScene("NewMenu", true);
        }
        else
        {
            SceneLoader.LoadScene("NewMenu", true);
        }
        OnClientDisconnectEvent?.Invoke();
        TrackingHelper.UpdateContext();
    }

    public override void OnStopHost()
    {
        base.OnStopHost();
        // Runs the client-disconnect path, so stopping the host also clears game-over state, loads
        // the menu and raises OnClientDisconnectEvent.
        OnClientDisconnect();
        if (SteamManager.Instance.IsInitialized)
        {
            SteamManager.Instance.LobbyService.LeaveLobby();
        }
        TrackingHelper.UpdateContext();
    }

    public override void OnStopServer()
    {
        base.OnStopServer();
        if (SteamManager.Instance.IsInitialized)
        {
            SteamManager.Instance.LobbyService.LeaveLobby();
        }
        TrackingHelper.UpdateContext();
    }

    public override void OnClientSceneChanged()
    {
        base.OnClientSceneChanged();
        OnClientSceneChangedEvent?.Invoke();
        TrackingHelper.UpdateContext();
    }

    public override void OnServerConnect(NetworkConnectionToClient conn)
    {
        base.OnServerConnect(conn);
        OnServerClientConnectedEvent?.Invoke(conn);
        TrackingHelper.UpdateContext();
    }

    public override void OnServerReady(NetworkConnectionToClient conn)
    {
        base.OnServerReady(conn);
        OnServerClientReadyEvent?.Invoke(conn);
    }

    /// <summary>
    /// Once the host's player is in the game scene, bots (in bot mode) take the free seats beside it.
    /// </summary>
    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        NetworkServer.AddPlayerForConnection(conn, PoolManager.Get(playerPrefab)); // players are pooled objects
        PlayerManager.ServerInitializePlayer(conn);
        // Bots are added only for the host's own connection and only when the active scene is
        // GameMerge, so remote players joining never add more.
        if (conn == NetworkServer.localConnection && UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "GameMerge")
            PlayerManager.ServerAddBots(playerPrefab);
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        // Raised before removal, while the connection still has its player object.
        OnServerClientDisconnectingEvent?.Invoke(conn);
        NetworkServer.RemovePlayerForConnection(conn, RemovePlayerOptions.KeepActive);
        // Copied to an array first because RemoveClientAuthority takes each object out of
        // conn.owned, which would change the set during the loop.
        NetworkIdentity[] ownedObjects = new NetworkIdentity[conn.owned.Count];
        conn.owned.CopyTo(ownedObjects);
        foreach (NetworkIdentity networkIdentity in ownedObjects)
        {
            networkIdentity.RemoveClientAuthority();
        }
        // Called last, after the player is detached with KeepActive and authority is stripped, so
        // those objects are no longer owned by the connection when the base teardown runs.
        base.OnServerDisconnect(conn);
        TrackingHelper.UpdateContext();
    }
    #endregion
}
