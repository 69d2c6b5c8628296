// Stand-in for Mirror's NetworkClient: the host's local client, connected to the server in the same process.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        static readonly Dictionary<Type, Action<object>> Handlers = new();
        // The local connection's queue: what the server sends to the host's client waits here until the client's network update.
        static readonly Queue<Action> Incoming = new();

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

        // Server to the host's client: handled in order in the client's network update (NetworkLoop), later in the frame.
        internal static void Enqueue(Action message) => Incoming.Enqueue(message);

        internal static void NetworkLateUpdate()
        {
            while (Incoming.Count > 0)
            {
                var message = Incoming.Dequeue();
                try { message(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // Client to server: the server's handler gets it at once, from the local connection.
        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (!isConnected) { Debug.LogError("NetworkClient Send when not connected to a server"); return; }
            NetworkServer.Receive(NetworkServer.localConnection, message);
        }

        // Objects the server spawned whose spawn message is still queued stop being client objects too.
        internal static void Shutdown()
        {
            foreach (var identity in spawned.Values.Concat(NetworkServer.spawned.Values).Distinct().ToList()) if (identity) identity.StopClient();
            spawned.Clear();
            Incoming.Clear();
            Handlers.Clear();
            localPlayer = null;
            active = isConnected = ready = false;
        }
    }
}
