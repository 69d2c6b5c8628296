/*
 * Checks that each connecting client runs the same version string as the server. Event hooks are
 * registered when the game loads. The client sends its version on connect. The server registers
 * the message handler when it starts, and starts a 10-second timeout for every client that
 * connects. A matching message cancels that timeout, while a mismatched message or a missed
 * deadline disconnects the client.
 */
using UnityEngine;
using System.Threading;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using System;

namespace Versions
{
    public static class VersionValidator
    {
        [RuntimeInitializeOnLoadMethod]
        static void Initialize()
        {
            CustomNetworkManager.OnServerStartEvent += OnServerStartEvent;
            CustomNetworkManager.OnClientConnectEvent += OnClientConnectEvent;
            CustomNetworkManager.OnServerClientConnectedEvent += OnServerClientConnectedEvent;
        }

        private static void OnClientConnectEvent()
        {
            NetworkClient.Send(new ValidateVersionMessage()
            {
                Version = Version.VersionString
            });
        }

        private static void OnServerStartEvent()
        {
            NetworkServer.RegisterHandler<ValidateVersionMessage>(OnValidateVersionMessage);
        }

        private static readonly Dictionary<NetworkConnectionToClient, CancellationTokenSource> UnvalidatedClients = new Dictionary<NetworkConnectionToClient, CancellationTokenSource>();


        private static void OnValidateVersionMessage(NetworkConnectionToClient connection, ValidateVersionMessage message)
        {
            // A mismatch disconnects the client at once, without waiting for the timeout.
            if (Version.VersionString != message.Version)
            {
                Debug.LogWarning($"Client {connection.connectionId} has not matched version. Server: {Version.VersionString}, Client: {message.Version}");
                connection.Disconnect();
                return;
            }


            // A message from a connection that is not pending, such as a repeat after validation,
            // is ignored.
            if (!UnvalidatedClients.ContainsKey(connection))
                return;

            // Cancelling the token ends the pending delay, so the timeout's disconnect check does
            // not run.
            UnvalidatedClients[connection].Cancel();
            UnvalidatedClients.Remove(connection);
        }

        private static void OnServerClientConnectedEvent(NetworkConnectionToClient connection)
        {
            // Removing the key first lets a reused connection key get a new token, because
            // Dictionary.Add throws on a duplicate key.
            UnvalidatedClients.Remove(connection);
            UnvalidatedClients.Add(connection, new CancellationTokenSource());
            StartTimeoutAsync(connection, UnvalidatedClients[connection].Token).Forget();
        }

        private static async UniTask StartTimeoutAsync(NetworkConnectionToClient connection, CancellationToken cancellationToken)
        {
            await UniTask.Delay(TimeSpan.FromSeconds(10), cancellationToken: cancellationToken);

            // A client that validated in time has already been removed, so it passes through here
            // without being disconnected.
            if (UnvalidatedClients.ContainsKey(connection))
            {
                Debug.LogWarning($"Client {connection.connectionId} has not matched version in time. Disconnecting.");
                UnvalidatedClients.Remove(connection);
                connection.Disconnect();
            }
        }

        private struct ValidateVersionMessage : NetworkMessage
        {
            public string Version;
        }

    }
}
