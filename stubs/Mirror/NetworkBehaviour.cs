// Stand-in for Mirror's NetworkBehaviour: state read from its NetworkIdentity, lifecycle callbacks, woven RPC sending.
using Mirror.RemoteCalls;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity _netIdentity;

        // Found on this object or a parent; added here when missing, as the prefab would have held one.
        public NetworkIdentity netIdentity
        {
            get
            {
                if (_netIdentity is not null || !this) return _netIdentity;
                _netIdentity = GetComponentInParent<NetworkIdentity>(true);
                if (!_netIdentity) _netIdentity = gameObject.AddComponent<NetworkIdentity>();
                return _netIdentity;
            }
        }

        public bool isServer => netIdentity?.isServer == true;
        public bool isClient => netIdentity?.isClient == true;
        public bool isLocalPlayer => netIdentity?.isLocalPlayer == true;
        public bool isServerOnly => isServer && !isClient;
        public bool isClientOnly => isClient && !isServer;
        public bool isOwned => netIdentity?.isOwned == true;
        public uint netId => netIdentity?.netId ?? 0;
        public NetworkConnectionToClient connectionToClient => netIdentity?.connectionToClient;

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
