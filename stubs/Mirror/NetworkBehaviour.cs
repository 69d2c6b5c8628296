// Stand-in for Mirror's NetworkBehaviour: state read from its NetworkIdentity, lifecycle callbacks, woven RPC sending.
using System;
using System.Reflection;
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

        // A [ClientRpc] goes to the observers that are ready; here that is the host's client, which runs it in its network update.
        protected void SendRPCInternal(string functionFullName, int functionHashCode, NetworkWriter writer, int channelId, bool includeOwner)
        {
            var payload = writer.ToArray();
            SendClientRpc(functionFullName, includeOwner, () => RemoteProcedureCalls.Invoke(functionFullName, this, new NetworkReader(payload), null));
        }

        void SendClientRpc(string functionFullName, bool includeOwner, Action call)
        {
            if (!NetworkServer.active) { Debug.LogError($"RPC Function {functionFullName} called without an active server."); return; }
            if (!isServer) { Debug.LogWarning($"ClientRpc {functionFullName} called on un-spawned object: {name}"); return; }
            var local = NetworkServer.localConnection;
            if (local == null || !local.isReady || !netIdentity.observers.ContainsKey(local.connectionId)) return;
            if (!includeOwner && connectionToClient == local) return;
            SendToHostClient(call);
        }

        // A [TargetRpc] goes to the given connection, or the owner's; only the host's own reaches a client in this process.
        void SendTargetRpc(NetworkConnection conn, string functionFullName, Action call)
        {
            if (!NetworkServer.active) { Debug.LogError($"TargetRPC {functionFullName} was called on {name} when server not active."); return; }
            if (!isServer) { Debug.LogWarning($"TargetRpc {functionFullName} called on {name} but that object has not been spawned or has been unspawned."); return; }
            conn ??= connectionToClient;
            if (conn == null) { Debug.LogError($"TargetRPC {functionFullName} can't be sent because it was given a null connection. Make sure {name} is owned by a connection, or if you pass a connection manually then make sure it's not null."); return; }
            if (conn == NetworkServer.localConnection) SendToHostClient(call);
        }

        // The host's client finds the object by its netId when it handles the message; one unspawned by then misses it.
        void SendToHostClient(Action call)
        {
            uint id = netId;
            NetworkClient.Enqueue(() =>
            {
                if (NetworkClient.spawned.TryGetValue(id, out var identity) && identity == netIdentity && this) call();
            });
        }

        static NetworkBehaviour _receiver;
        static string _receiving;

        // Woven ahead of the body of each [ClientRpc] and [TargetRpc] (stubs/Mirror/Weaver): the call is sent, and the
        // body runs when the host's client handles it (a base method called from it runs at once). True: skip the body now.
        protected bool WeavedRpcSent(MethodBase rpc, object[] args)
        {
            if (_receiver == (object)this && _receiving == rpc.Name) return false;
            string functionFullName = $"{rpc.DeclaringType}::{rpc.Name}";
            Action call = () =>
            {
                var (receiver, receiving) = (_receiver, _receiving);
                (_receiver, _receiving) = (this, rpc.Name);
                try { rpc.Invoke(this, args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                finally { (_receiver, _receiving) = (receiver, receiving); }
            };
            if (rpc.GetCustomAttribute<TargetRpcAttribute>() != null)
                SendTargetRpc(args.Length > 0 ? args[0] as NetworkConnection : null, functionFullName, call);
            else
                SendClientRpc(functionFullName, rpc.GetCustomAttribute<ClientRpcAttribute>().includeOwner, call);
            return true;
        }
    }
}
