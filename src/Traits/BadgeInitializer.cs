/*
 * Adds a Badge component of a runtime-chosen type to this object and has every remote client add
 * the same type on its copy. The type's full name reaches remote clients three ways: from
 * InitializeBadge, from OnStartClient for connections already present, and from
 * OnServerClientReadyEvent for clients that become ready later. The _initialized flag makes
 * InitializeBadge run once per instance, so repeated names are ignored. Callers that need the
 * badge can await WaitForInitialized.
 */
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using Scripts.Missions;
using UnityEngine;

namespace Traits
{
    public class BadgeInitializer : NetworkBehaviour
    {
        /// <summary>
        /// Null until InitializeBadge runs; a null value means nothing is sent to joining clients.
        /// </summary>
        private Type _type;
        public Badge Badge { get; private set; }

        private bool _initialized;

        public override void OnStartClient()
        {
            base.OnStartClient();

            // Only on a host or server, so remote clients that become ready later still get the
            // type.
            if (NetworkServer.active)
                CustomNetworkManager.OnServerClientReadyEvent += OnServerClientReadyEvent;

            // 이미 접속중인 클라이언트들을 위해 내 타입을 전송
            if (_type != null)
                foreach (var connection in NetworkServer.connections)
                    TargetInitialize(connection.Value, _type.FullName);
        }

        public override void OnStopClient()
        {
            if (NetworkServer.active)
                CustomNetworkManager.OnServerClientReadyEvent -= OnServerClientReadyEvent;
        }

        private async void OnServerClientReadyEvent(NetworkConnectionToClient connection)
        {
            // The local host connection already holds the badge from its own InitializeBadge call.
            if (connection.connectionId == NetworkServer.localConnection.connectionId)
                return;

            // Waits 100 ms after the ready event before sending the type name.
            await UniTask.Delay(100);
            var typeName = _type?.FullName;
            if (string.IsNullOrEmpty(typeName))
                return;
            TargetInitialize(connection, typeName);
        }

        [TargetRpc]
        private void TargetInitialize(NetworkConnectionToClient target, string type)
        {
            // Resolves the type from its full name and runs the same setup as the sender; if this
            // copy is already initialized, the call returns null and the message is dropped.
            var badge = InitializeBadge(Type.GetType(type));
            if (!badge)
                return;

            NetworkSingleton<BadgeHolder>.Instance.AddBadge(badge);
            badge.SetInitializer(this);
            Badge = badge;
        }

        public Badge InitializeBadge(Type type)
        {
            // A second call returns null, so TargetInitialize skips registration for a repeated
            // message.
            if (_initialized)
                return null;

            _initialized = true;

            _type = type;

            var badge = gameObject.AddComponent(type) as Badge;
            badge.UpgradeHolder = NetworkSingleton<BadgeHolder>.Instance;
            gameObject.name = type.Name;

            // Re-collects the identity's network behaviours so the Badge added above is included.
            netIdentity.InitializeNetworkBehaviours();

            badge.SetInitializer(this);
            Badge = badge;

            // Skips the host's own connection, which already has the badge locally.
            foreach (var connection in NetworkServer.connections.Values)
            {
                if (connection.connectionId != NetworkServer.localConnection.connectionId)
                    TargetInitialize(connection, type.FullName);
            }

            return badge;
        }

        /// <summary>
        /// Polls once per frame until Badge is assigned, either by a local InitializeBadge or by
        /// TargetInitialize.
        /// </summary>
        public async UniTask WaitForInitialized()
        {
            while (!Badge) await UniTask.Yield();
        }
    }
}
