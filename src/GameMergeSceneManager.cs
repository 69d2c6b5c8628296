/*
 * Keeps the connected-client count in sync from the server and shares one base seed, so every
 * client can build the same random sequences. The server updates the count on connect and
 * disconnect events, and each change runs the hook that refreshes rich presence. On the host,
 * OnStartClient sets the count and then computes the seed from it. The seed is sent by RPC right
 * away and again to each client that becomes ready later.
 */
using System;
using KBCore.Refs;
using Mirror;
using Unity.Mathematics;

[SingletonLifeTime(LifeTime.Scene)]
public class GameMergeSceneManager : NetworkSingleton<GameMergeSceneManager>
{
    [SyncVar(hook = nameof(ConnectionCountChanged))] public int connectionCount;
    // The setter Mirror's weaver makes for a [SyncVar]: set the field, run the hook on a change.
    public int NetworkconnectionCount
    {
        get => connectionCount;
        set { if (connectionCount == value) return; var old = connectionCount; connectionCount = value; ConnectionCountChanged(old, value); }
    }
    public int BaseSeed { get; private set; }

    protected override void Awake()
    {
        base.Awake();

        CustomNetworkManager.OnServerClientConnectedEvent += OnServerClientConnected;
        CustomNetworkManager.OnServerClientDisconnectingEvent += OnServerClientDisconnecting;
        GameStatistic.Clear();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (NetworkServer.active)
            NetworkconnectionCount = NetworkServer.connections.Count;
        if (isServer)
        {
            // The seed is the current millisecond (0 to 999) times the connection count, so 250 ms
            // with 3 connections gives 750.
            BaseSeed = DateTime.Now.Millisecond * connectionCount;
            RpcSetBaseSeed(BaseSeed);
            // Clients that get ready later missed the RPC above, so it is sent again for them.
            CustomNetworkManager.OnServerClientReadyEvent += OnServerClientReady;
        }
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        CustomNetworkManager.OnServerClientReadyEvent -= OnServerClientReady;
    }

    private void OnServerClientReady(NetworkConnectionToClient connection)
    {
        RpcSetBaseSeed(BaseSeed);
    }

    [ClientRpc]
    private void RpcSetBaseSeed(int seed)
    {
        BaseSeed = seed;
    }

    private void OnServerClientConnected(NetworkConnectionToClient connection)
    {
        NetworkconnectionCount = NetworkServer.connections.Count;
    }

    private void OnServerClientDisconnecting(NetworkConnectionToClient connection)
    {
        // One is taken off the server's connection count to leave out the connection passed in.
        NetworkconnectionCount = NetworkServer.connections.Count - 1;
    }

    private void ConnectionCountChanged(int old, int newCount)
    {
        DiscordIntegration.UpdateRichPresence();
    }

    public System.Random GetSeededRandom(int additionalSeed)
    {
        // Equal BaseSeed and additionalSeed values give the same sequence on every peer.
        return new System.Random(BaseSeed + additionalSeed);
    }
}
