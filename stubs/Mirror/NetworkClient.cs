// Stand-in for Mirror's NetworkClient: the host's local client, connected to the server in the same process.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        static readonly Dictionary<Type, Action<object>> Handlers = new();

        public static bool active { get; internal set; }
        public static bool isConnected { get; internal set; }
        public static bool ready { get; internal set; }
        public static NetworkIdentity localPlayer { get; internal set; }
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new();

        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
            Handlers[typeof(T)] = message => handler((T)message);

        internal static void Receive<T>(T message) where T : struct, NetworkMessage
        {
            if (!active) return;
            if (Handlers.TryGetValue(typeof(T), out var handler)) handler(message);
            else Debug.LogWarning($"Unknown message id: {typeof(T).Name}.");
        }

        // Client to server: the server's handler gets it at once, from the local connection.
        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (!isConnected) { Debug.LogError("NetworkClient Send when not connected to a server"); return; }
            NetworkServer.Receive(NetworkServer.localConnection, message);
        }

        internal static void Shutdown()
        {
            foreach (var identity in new List<NetworkIdentity>(spawned.Values)) if (identity) identity.StopClient();
            spawned.Clear();
            Handlers.Clear();
            localPlayer = null;
            active = isConnected = ready = false;
        }
    }
}
