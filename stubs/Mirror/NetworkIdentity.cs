// Stand-in for Mirror's NetworkIdentity: the netId, ownership and lifecycle calls of a spawned object in host mode.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        // Run-time state, not serialized: an instantiated copy of a spawned object starts unspawned.
        [field: NonSerialized] public uint netId { get; internal set; }
        [field: NonSerialized] public bool isServer { get; internal set; }
        [field: NonSerialized] public bool isClient { get; internal set; }
        [field: NonSerialized] public bool isOwned { get; internal set; }
        public bool isLocalPlayer => NetworkClient.localPlayer == this;
        [field: NonSerialized] public NetworkConnectionToClient connectionToClient { get; internal set; }
        public readonly Dictionary<int, NetworkConnectionToClient> observers = new();
        // Set for an object that was already in the world when the server started (a scene object).
        internal bool isSceneObject;
        // What the host's client has been told: started, started as local player, owned.
        bool clientStarted, hadAuthority;
        internal bool localPlayerStarted;

        // Looked up on each use, so behaviours added at run time are always included.
        internal NetworkBehaviour[] NetworkBehaviours => GetComponentsInChildren<NetworkBehaviour>(true);

        public void InitializeNetworkBehaviours() { }

        public bool AssignClientAuthority(NetworkConnectionToClient conn)
        {
            if (!isServer) { Debug.LogError($"AssignClientAuthority can only be called on the server for spawned objects: {name}"); return false; }
            if (conn == null) { Debug.LogError($"AssignClientAuthority for {name} owner cannot be null. Use RemoveClientAuthority() instead."); return false; }
            if (connectionToClient != null && connectionToClient != conn) { Debug.LogError($"AssignClientAuthority for {name} already has an owner. Use RemoveClientAuthority() first."); return false; }
            SetOwner(conn);
            return true;
        }

        public void RemoveClientAuthority()
        {
            if (!isServer) { Debug.LogError("RemoveClientAuthority can only be called on the server for spawned objects."); return; }
            if (connectionToClient?.identity == this) { Debug.LogError("RemoveClientAuthority cannot remove authority for a player object"); return; }
            SetOwner(null);
        }

        // The server's owner. The host's client hears of a change that concerns it (Mirror's ChangeOwnerMessage) in its network update.
        internal void SetOwner(NetworkConnectionToClient conn)
        {
            var previous = connectionToClient;
            previous?.owned.Remove(this);
            connectionToClient = conn;
            conn?.owned.Add(this);
            var local = NetworkServer.localConnection;
            if (local == null || !local.isReady || !observers.ContainsKey(local.connectionId) || (previous != local && conn != local)) return;
            uint id = netId;
            bool owner = conn == local;
            NetworkClient.Enqueue(() =>
            {
                if (!NetworkClient.spawned.TryGetValue(id, out var identity) || identity != this) return;
                isOwned = owner;
                NotifyAuthority();
            });
        }

        void NotifyAuthority()
        {
            if (hadAuthority == isOwned) return;
            hadAuthority = isOwned;
            Each(isOwned ? b => b.OnStartAuthority() : b => b.OnStopAuthority());
        }

        internal void Each(Action<NetworkBehaviour> call)
        {
            foreach (var behaviour in NetworkBehaviours)
            {
                if (!behaviour) continue;
                try { call(behaviour); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal void StartServer()
        {
            isServer = true;
            Each(b => b.OnStartServer());
        }

        // The host's client handles the spawn message (Mirror's OnHostClientSpawn); a repeated one only updates ownership.
        internal void StartClient(bool owner)
        {
            NetworkClient.spawned[netId] = this;
            isClient = true;
            isOwned = owner;
            NotifyAuthority();
            if (!clientStarted) { clientStarted = true; Each(b => b.OnStartClient()); }
            if (isLocalPlayer && !localPlayerStarted) { localPlayerStarted = true; Each(b => b.OnStartLocalPlayer()); }
        }

        internal void StopClient()
        {
            isOwned = false;
            NotifyAuthority();
            if (clientStarted) Each(b => b.OnStopClient());
            isClient = clientStarted = localPlayerStarted = false;
            NetworkClient.spawned.Remove(netId);
            if (isLocalPlayer) NetworkClient.localPlayer = null;
        }

        // Undoes a spawn: client side first, then the server side, then forgets netId and owner.
        internal void Unspawn()
        {
            StopClient();
            if (isServer) Each(b => b.OnStopServer());
            isServer = false;
            NetworkServer.spawned.Remove(netId);
            connectionToClient?.owned.Remove(this);
            if (connectionToClient?.identity == this) connectionToClient.identity = null;
            connectionToClient = null;
            observers.Clear();
            netId = 0;
        }

        void OnDestroy()
        {
            if (netId != 0) Unspawn();
        }
    }
}
