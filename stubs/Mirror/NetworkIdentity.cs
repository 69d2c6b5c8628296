// Stand-in for Mirror's NetworkIdentity: the netId, ownership and lifecycle calls of a spawned object in host mode.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public sealed class NetworkIdentity : MonoBehaviour
    {
        public uint netId { get; internal set; }
        public bool isServer { get; internal set; }
        public bool isClient { get; internal set; }
        public bool isOwned { get; internal set; }
        public bool isLocalPlayer => NetworkClient.localPlayer == this;
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        public readonly Dictionary<int, NetworkConnectionToClient> observers = new();
        // Set for an object that was already in the world when the server started (a scene object).
        internal bool isSceneObject;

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

        internal void SetOwner(NetworkConnectionToClient conn)
        {
            connectionToClient?.owned.Remove(this);
            connectionToClient = conn;
            conn?.owned.Add(this);
            bool owned = isClient && conn != null && conn == NetworkServer.localConnection;
            if (owned == isOwned) return;
            isOwned = owned;
            Each(owned ? b => b.OnStartAuthority() : b => b.OnStopAuthority());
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

        internal void StartClient()
        {
            if (isClient) return;
            isClient = true;
            NetworkClient.spawned[netId] = this;
            isOwned = connectionToClient != null && connectionToClient == NetworkServer.localConnection;
            if (isOwned) Each(b => b.OnStartAuthority());
            Each(b => b.OnStartClient());
            if (isLocalPlayer) Each(b => b.OnStartLocalPlayer());
        }

        internal void StopClient()
        {
            if (!isClient) return;
            if (isOwned) { isOwned = false; Each(b => b.OnStopAuthority()); }
            Each(b => b.OnStopClient());
            isClient = false;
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
