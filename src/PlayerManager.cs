using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using Steamworks;
using UnityEngine;

/// <summary>
/// Registry of the room's players. A PlayerObjectController registers itself through PlayerInit once
/// its id is known, and leaves the list when it is despawned or destroyed. Daddy is the host's
/// player (id 0, the king).
/// </summary>
[SingletonLifeTime(LifeTime.Network)]
public class PlayerManager : MonoSingleton<PlayerManager>
{
    public static readonly List<PlayerObjectController> Players = new();
    public static readonly Dictionary<NetworkConnectionToClient, int> ConnectionToPlayerIdPermanent = new();

    public static event Action<PlayerObjectController> OnPlayerAdded;
    /// <summary>Player id and connection id of a player that left the list.</summary>
    public static event Action<int, int> OnPlayerRemoved;
    /// <summary>Server only: the player of a disconnecting client, before it is removed.</summary>
    public static event Action<PlayerObjectController> OnServerPlayerRemoving;
    private static Action _onLocalPlayerInitialized;

    /// <summary>The local player is initialized; a handler added while it is runs at once.</summary>
    public static event Action OnLocalPlayerInitialized
    {
        add { _onLocalPlayerInitialized += value; if (IsLocalPlayerInitialized) value(); }
        remove => _onLocalPlayerInitialized -= value;
    }

    public static bool IsBotMode { get; set; }
    public static PlayerObjectController Local { get; private set; }
    public static Player LocalPlayer => Local ? Local.Player : null;
    public static int LocalId => Local ? Local.PlayerId : -1;
    public static bool IsLocalPlayerInitialized => Local && Local.IsInitialized;
    public static Player Daddy => GetPlayer(0)?.Player;
    public static int PlayerCount => Players.Count;

    /// <summary>Seats in a room, bots included.</summary>
    private const int MaxPlayers = 5;

    /// <summary>
    /// Human players in the room, counting clients whose player has not spawned yet; bots (no
    /// connection) do not count.
    /// </summary>
    public static int RoomPlayerCount =>
        Math.Max(Players.Count(x => x && x.ConnectionId >= 0), NetworkServer.active ? NetworkServer.connections.Count : 0);

    public static bool IsAllLoaded =>
        Players.Count > 0 && Players.Count >= RoomPlayerCount && Players.All(x => x && x.IsInitialized);

    protected override void Awake()
    {
        base.Awake();
        CustomNetworkManager.OnServerClientDisconnectingEvent += OnServerClientDisconnecting;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        CustomNetworkManager.OnServerClientDisconnectingEvent -= OnServerClientDisconnecting;
        Players.Clear();
        Local = null;
    }

    public void PlayerInit(PlayerObjectController player)
    {
        if (NetworkServer.active && player.connectionToClient != null && player.ConnectionId >= 0) // bots hold no connection's id
            ConnectionToPlayerIdPermanent[player.connectionToClient] = player.PlayerId;
        if (Players.Contains(player)) return;

        Players.Add(player);
        Players.Sort((a, b) => a.PlayerId.CompareTo(b.PlayerId));
        OnPlayerAdded?.Invoke(player);
        if (player == Local) _onLocalPlayerInitialized?.Invoke();
    }

    /// <summary>
    /// Server: gives the player just added for a connection its id and name. A connection keeps the
    /// id it had before a scene change, else takes the smallest id that no connected client and no
    /// player left in the room (a leaver's player is kept active) holds; the host, added first,
    /// gets 0. The transport addresses a remote client by its Steam ID.
    /// </summary>
    public static void ServerInitializePlayer(NetworkConnectionToClient connection)
    {
        if (!connection.identity || !connection.identity.TryGetComponent(out PlayerObjectController player)) return;
        if (!ConnectionToPlayerIdPermanent.TryGetValue(connection, out var id))
            while (IsIdHeld(id)) id++;
        var username = connection == NetworkServer.localConnection ? SteamClient.Name : new Friend(ulong.Parse(connection.address)).Name;
        player.Initialize(id, connection.connectionId, username);
    }

    private static bool IsIdHeld(int id) =>
        GetPlayer(id) || ConnectionToPlayerIdPermanent.Any(x => x.Value == id && NetworkServer.connections.ContainsValue(x.Key));

    /// <summary>
    /// Server, bot mode: fills the room's free seats with bots, players from the player prefab with
    /// no client of their own (no connection id; owned by the host's connection, whose client moves
    /// them), named Bot 1, Bot 2... in the smallest free ids. A bot turns AI once its entity stats
    /// are set (which drops all stat modifiers) and before its player starts (whose stats read the
    /// type).
    /// </summary>
    public static void ServerAddBots(GameObject playerPrefab)
    {
        if (!IsBotMode) return;
        var id = 0;
        for (var bot = 1; NetworkServer.connections.Count + bot <= MaxPlayers; bot++, id++)
        {
            while (IsIdHeld(id)) id++;
            var player = PoolManager.Get(playerPrefab).GetComponent<PlayerObjectController>();
            void MakeAI()
            {
                player.Player.OnLivingEntityInitialized -= MakeAI;
                player.Player.PlayerController.PlayerType = PlayerType.AI;
            }
            // The condition controller clears every state on each initialization (a revive too): the bot takes AI back after it.
            void KeepAI(Player bot, bool _) => bot.State.AddStateCondition(PlayerState.AI);
            player.Player.OnLivingEntityInitialized += MakeAI;
            player.Player.OnPlayerInitialized += KeepAI;
            NetworkServer.Spawn(player.gameObject, NetworkServer.localConnection);
            player.Initialize(id, -1, $"Bot {bot}");
        }
    }

    public static void SetLocalPlayer(PlayerObjectController player)
    {
        Local = player;
        if (player.IsInitialized && Players.Contains(player)) _onLocalPlayerInitialized?.Invoke();
    }

    /// <summary>Despawned (no longer initialized) or destroyed players leave the list.</summary>
    private void LateUpdate()
    {
        for (var i = Players.Count - 1; i >= 0; i--)
        {
            var player = Players[i];
            if (player && player.IsInitialized) continue;
            Players.RemoveAt(i);
            if (player == Local) Local = null;
            OnPlayerRemoved?.Invoke(player.PlayerId, player.ConnectionId);
        }
    }

    private static void OnServerClientDisconnecting(NetworkConnectionToClient connection)
    {
        var player = GetPlayerFromConnection(connection);
        if (player) OnServerPlayerRemoving?.Invoke(player);
    }

    public static PlayerObjectController GetPlayer(int playerId) => Players.Find(x => x && x.PlayerId == playerId);

    public static PlayerObjectController GetPlayerFromConnection(NetworkConnectionToClient connection) =>
        Players.Find(x => x && x.ConnectionId == connection.connectionId);

    /// <summary>Living players, the ones that can be targeted.</summary>
    public static IEnumerable<Player> GetAvailablePlayers() =>
        Players.Where(x => x && x.Player && !x.Player.IsDead).Select(x => x.Player);

    public static async UniTask<Player> WaitForLocalPlayerAsync(CancellationToken cancellationToken = default)
    {
        await UniTask.WaitUntil(() => IsLocalPlayerInitialized, cancellationToken: cancellationToken);
        return Local.Player;
    }

    public static UniTask WaitForAllPlayersAsync(CancellationToken cancellationToken = default) =>
        UniTask.WaitUntil(() => IsAllLoaded, cancellationToken: cancellationToken);
}

