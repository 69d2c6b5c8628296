using Mirror;
using UnityEngine;

/// <summary>
/// Admits new clients to the room only while joining is open: the lobby opens it, and the game's
/// start countdown closes it. The host's own client is always admitted.
/// </summary>
public static class LobbyAuthenticator
{
    public static bool IsCanJoin { get; set; } = true;

    [RuntimeInitializeOnLoadMethod]
    private static void Initialize()
    {
        CustomNetworkManager.OnServerClientConnectedEvent += OnServerClientConnected;
    }

    private static void OnServerClientConnected(NetworkConnectionToClient connection)
    {
        if (IsCanJoin || connection == NetworkServer.localConnection) return;
        Debug.LogWarning($"Client {connection.connectionId} refused: the room is not open to join.");
        connection.Disconnect();
    }
}
