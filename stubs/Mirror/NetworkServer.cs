// Stand-in for Mirror's NetworkServer: host-mode spawn registry, connections and message handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    public enum RemovePlayerOptions { KeepActive, Unspawn, Destroy }

    public static class NetworkServer
    {
        static uint _nextNetId = 1;
        static readonly Dictionary<Type, Action<NetworkConnectionToClient, object>> Handlers = new();

        public static bool active { get; private set; }
        public static NetworkConnectionToClient localConnection { get; private set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new();
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new();

        /// <summary>
        /// Listen only marks the server active here; Mirror's Listen also takes a connection limit
        /// and starts the active transport's server, which this stub never touches.
        /// </summary>
        internal static void Listen() => active = true;

        internal static void AddLocalConnection()
        {
            localConnection = new NetworkConnectionToClient(0);
            connections[0] = localConnection;
            NetworkLoop.Install();
        }

        internal static void RemoveLocalConnection()
        {
            if (localConnection == null) return;
            localConnection.isReady = false;
            connections.Remove(0);
            foreach (var identity in spawned.Values) identity.observers.Remove(0);
            localConnection = null;
        }

        // Scene objects are put back to sleep, everything else spawned is destroyed.
        internal static void Shutdown()
        {
            foreach (var identity in spawned.Values.ToArray())
            {
                bool sceneObject = identity.isSceneObject;
                identity.Unspawn();
                if (sceneObject) identity.gameObject.SetActive(false);
                else UnityEngine.Object.Destroy(identity.gameObject);
            }
            connections.Clear();
            localConnection = null;
            Handlers.Clear();
            active = false;
        }

        /// <summary>
        /// requireAuthentication is ignored here, and an existing handler is replaced silently;
        /// Mirror logs that replacement, and with requireAuthentication true it disconnects a
        /// connection that sends the message before it is authenticated.
        /// </summary>
        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
            Handlers[typeof(T)] = (conn, message) => handler(conn, (T)message);

        internal static void Receive<T>(NetworkConnectionToClient conn, T message) where T : struct, NetworkMessage
        {
            if (Handlers.TryGetValue(typeof(T), out var handler)) handler(conn, message);
            else Debug.LogWarning($"Unknown message id: {typeof(T).Name} for connection: {conn?.connectionId}.");
        }

        // Network objects already in the world when the server starts (or the scene changes) count as
        // scene objects and spawn with it; scene objects put to sleep by a shutdown wake up again.
        internal static void SpawnObjects()
        {
            // Mirror chooses scene objects by the nonzero sceneId its scene processing gives them;
            // this stub instead takes every active network object, plus inactive ones it marked
            // itself, whatever their scene.
            var identities = UnityEngine.Object.FindObjectsByType<NetworkBehaviour>(FindObjectsSortMode.None).Select(b => b.netIdentity)
                .Concat(UnityEngine.Object.FindObjectsByType<NetworkIdentity>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .Where(i => i.isSceneObject || i.gameObject.activeInHierarchy))
                .Distinct().ToArray();
            foreach (var identity in identities)
            {
                if (Gone(identity) || identity.netId != 0) continue;
                identity.isSceneObject = true;
                identity.gameObject.SetActive(true);
                Spawn(identity.gameObject);
            }
        }

        // Destroyed, or to be destroyed at the end of this frame.
        internal static bool Gone(Component c) => !c || c.gameObject.m_DestroyPending;

        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            if (!active) { Debug.LogError($"SpawnObject for {obj}, NetworkServer is not active. Cannot spawn objects without an active server."); return; }
            var identity = obj.GetComponent<NetworkIdentity>();
            if (!identity) identity = obj.AddComponent<NetworkIdentity>();
            if (identity.netId != 0) { Debug.LogWarning($"{obj} is already spawned."); return; }
            identity.netId = _nextNetId++;
            spawned[identity.netId] = identity;
            // In host mode these flags are set at once; the client's callbacks come with the spawn message.
            identity.isClient = NetworkClient.active;
            identity.SetOwner(ownerConnection);
            if (ownerConnection != null && ownerConnection == localConnection) identity.isOwned = true;
            identity.StartServer();
            foreach (var conn in connections.Values.Where(c => c.isReady)) ShowTo(identity, conn);
        }

        static void ShowTo(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            identity.observers[conn.connectionId] = conn;
            SendSpawnMessage(identity, conn);
        }

        // The host's client starts the object when it handles the message, if the object is still spawned then.
        static void SendSpawnMessage(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            if (conn != localConnection) return;
            uint netId = identity.netId;
            bool owner = identity.connectionToClient == conn;
            NetworkClient.Enqueue(() =>
            {
                if (spawned.TryGetValue(netId, out var current) && current == identity && identity) identity.StartClient(owner);
            });
        }

        // Spawns for a newly ready client every object the server has.
        internal static void SetClientReady(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
            foreach (var identity in spawned.Values.ToArray()) ShowTo(identity, conn);
        }

        public static void Destroy(GameObject obj)
        {
            if (!obj) return;
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity && identity.netId != 0) identity.Unspawn();
            UnityEngine.Object.Destroy(obj);
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            var identity = player.GetComponent<NetworkIdentity>();
            if (!identity) identity = player.AddComponent<NetworkIdentity>();
            if (!Gone(conn.identity)) { Debug.Log("AddPlayer: player object already exists"); return false; }
            conn.identity = identity;
            if (conn == localConnection) NetworkClient.localPlayer = identity;
            if (identity.netId == 0) Spawn(player, conn);
            else
            {
                identity.SetOwner(conn);
                if (conn == localConnection) identity.isOwned = true;
                SendSpawnMessage(identity, conn);
            }
            return true;
        }

        public static void RemovePlayerForConnection(NetworkConnection conn, RemovePlayerOptions removeOptions = RemovePlayerOptions.KeepActive)
        {
            var identity = conn.identity;
            if (!identity) return;
            conn.identity = null;
            if (NetworkClient.localPlayer == identity) { NetworkClient.localPlayer = null; identity.localPlayerStarted = false; }
            if (removeOptions == RemovePlayerOptions.Unspawn) identity.Unspawn();
            else if (removeOptions == RemovePlayerOptions.Destroy) Destroy(identity.gameObject);
        }

        internal static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (var identity in conn.owned.ToArray()) if (identity) Destroy(identity.gameObject);
            if (conn.identity) Destroy(conn.identity.gameObject);
            conn.identity = null;
        }
    }
}
