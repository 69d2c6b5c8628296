/*
 * Carries one stigma on a networked object and has every peer add the same stigma component. The
 * server adds the component by type and sends each remote connection the type's full name by
 * target RPC. OnStartClient and the client-ready event repeat that message, and a repeat is
 * ignored because a second InitializeStigma returns null. WaitForInitialized lets callers wait
 * until the local component exists.
 */
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Stigma
{
    public class StigmaInitializer : NetworkBehaviour
    {
        public Stigma Stigma { get; private set; }

        private Type _type;
        private bool _initialized;

        public Stigma InitializeStigma(Type type)
        {
            if (_initialized)
            {
                return null;
            }

            _initialized = true;

            _type = type;
            var stigma = gameObject.AddComponent(type) as Stigma;
            stigma.StigmaHolder = StigmaHolder.Instance;
            gameObject.name = type.Name;
            // The identity collects its behaviours again so that the newly added stigma component
            // is included.
            netIdentity.InitializeNetworkBehaviours();

            stigma.SetInitializer(this);
            Stigma = stigma;

            foreach (var connection in NetworkServer.connections.Values)
            {
                // The host's own connection is skipped because the component was just added in
                // this process.
                if (connection.connectionId == NetworkServer.localConnection.connectionId)
                {
                    continue;
                }

                TargetInitialize(connection, type.FullName);
            }

            return stigma;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (NetworkServer.active)
            {
                CustomNetworkManager.OnServerClientReadyEvent += OnServerClientReadyEvent;

                var typeName = _type.FullName;
                if (string.IsNullOrEmpty(typeName))
                {
                    return;
                }

                foreach (var connection in NetworkServer.connections)
                {
                    TargetInitialize(connection.Value, typeName);
                }
            }
        }

        public override void OnStopClient()
        {
            if (NetworkServer.active)
            {
                CustomNetworkManager.OnServerClientReadyEvent -= OnServerClientReadyEvent;
            }
        }

        private async void OnServerClientReadyEvent(NetworkConnectionToClient connection)
        {
            if (connection.connectionId == NetworkServer.localConnection.connectionId)
            {
                return;
            }

            // Waits 100 ms after the client reports ready before sending it the type.
            await UniTask.Delay(100);
            var typeName = _type.FullName;
            if (string.IsNullOrEmpty(typeName))
            {
                return;
            }

            TargetInitialize(connection, typeName);
        }

        [TargetRpc]
        private void TargetInitialize(NetworkConnectionToClient target, string type)
        {
            var stigma = InitializeStigma(Type.GetType(type));
            // Null when this peer has already added its stigma, so nothing is reassigned.
            if (!stigma)
            {
                return;
            }

            stigma.SetInitializer(this);
            Stigma = stigma;
        }

        public async UniTask WaitForInitialized()
        {
            // Polls once a frame and keeps waiting for as long as no stigma has been set.
            while (!Stigma)
            {
                await UniTask.Yield();
            }
        }
    }
}
