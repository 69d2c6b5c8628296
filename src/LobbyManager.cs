using System;
using Mirror;
using ObservableCollections;

/// <summary>
/// The lobby's ready list. Once every player in the room is ready, OnAllPlayerReady fires on every
/// client (which starts the countdown), and the server then takes everyone into the game.
/// </summary>
[SingletonLifeTime(LifeTime.Scene)]
public class LobbyManager : NetworkSingleton<LobbyManager>
{
    public event Action OnAllPlayerReady;

    /// <summary>Player ids of the ready players, in the order they became ready.</summary>
    public ObservableList<int> ReadyPlayers { get; } = new();

    [Server]
    public void ServerAddReadyPlayer(int playerId)
    {
        if (ReadyPlayers.Contains(playerId)) return;
        ReadyPlayers.Add(playerId); // the server's own list: the clients' copies change only when the RPC reaches them
        RpcAddReadyPlayer(playerId);
        // Clients whose player has not spawned yet count as not ready.
        if (ReadyPlayers.Count >= PlayerManager.RoomPlayerCount)
            RpcAllPlayerReady();
    }

    [Server]
    public void ServerRemoveReadyPlayer(PlayerObjectController player)
    {
        if (!player || !ReadyPlayers.Contains(player.PlayerId)) return;
        ReadyPlayers.Remove(player.PlayerId);
        RpcRemoveReadyPlayer(player.PlayerId);
    }

    /// <summary>Takes the host and its players from the lobby into the game scene.</summary>
    [Server]
    public void StartGame()
    {
        CustomNetworkManager.Instance.ServerChangeScene("GameMerge");
    }

    [ClientRpc]
    private void RpcAddReadyPlayer(int playerId)
    {
        if (!ReadyPlayers.Contains(playerId)) ReadyPlayers.Add(playerId);
    }

    [ClientRpc]
    private void RpcRemoveReadyPlayer(int playerId) => ReadyPlayers.Remove(playerId);

    [ClientRpc]
    private void RpcAllPlayerReady() => OnAllPlayerReady?.Invoke();
}
