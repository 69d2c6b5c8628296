// Stand-in for Mirror's NetworkBehaviour: state read from its NetworkIdentity, lifecycle callbacks, woven RPC sending.
using Mirror.RemoteCalls;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity _netIdentity;

        // Found on this object or a parent; added when missing, as Mirror's required component would be.
        public NetworkIdentity netIdentity
        {
            get
            {
                if (_netIdentity) return _netIdentity;
                _netIdentity = GetComponent<NetworkIdentity>();
                if (!_netIdentity) _netIdentity = GetComponentInParent<NetworkIdentity>(true);
                if (!_netIdentity) _netIdentity = gameObject.AddComponent<NetworkIdentity>();
                return _netIdentity;
            }
        }

        public bool isServer => netIdentity.isServer;
        public bool isClient => netIdentity.isClient;
        public bool isLocalPlayer => netIdentity.isLocalPlayer;
        public bool isServerOnly => isServer && !isClient;
        public bool isClientOnly => isClient && !isServer;
        public bool isOwned => netIdentity.isOwned;
        public uint netId => netIdentity.netId;
        public NetworkConnectionToClient connectionToClient => netIdentity.connectionToClient;

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }

        protected virtual void OnValidate() { }

        public virtual bool Weaved() => false;

        // Host mode: the local client is an observer of every spawned object, so the RPC runs here.
        protected void SendRPCInternal(string functionFullName, int functionHashCode, NetworkWriter writer, int channelId, bool includeOwner)
        {
            if (!NetworkServer.active) { Debug.LogError($"RPC Function {functionFullName} called without an active server."); return; }
            if (!includeOwner && connectionToClient != null && connectionToClient == NetworkServer.localConnection) return;
            RemoteProcedureCalls.Invoke(functionFullName, this, new NetworkReader(writer.ToArray()), null);
        }
    }
}
