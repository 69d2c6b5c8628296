/*
 * Writes game event lines to the Unity log, either on this machine alone or, from the server, on
 * every connected client through a Mirror message.
 */
using CyvaVan.Util;
using MemoryPack;
using Mirror;
using UnityEngine;

namespace CyvaVan.GameLog
{
    /// <summary>
    /// The game's event log (joins, deaths, traits, ...). LogLocal writes a line here; Log, on the
    /// server, has every client write it.
    /// </summary>
    public static class GameLogger
    {
        private struct GameLogMessage : NetworkMessage
        {
            public NetworkStringData Log;
        }

        /// <summary>
        /// Registered at each client start; ReplaceHandler swaps out any earlier handler instead of
        /// adding a second one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        private static void Initialize() =>
            CustomNetworkManager.OnClientStartEvent += () => NetworkClient.ReplaceHandler<GameLogMessage>(x => Write(x.Log.Value));

        public static void LogLocal<T>(T log) where T : struct, INetworkString => Write(log);

        public static void Log<T>(T log) where T : struct, INetworkString
        {
            // Without an active server there is nobody to send to, so the line is only written
            // here.
            if (!NetworkServer.active)
            {
                LogLocal(log);
                return;
            }

            var message = new GameLogMessage { Log = NetworkStringData.From(log) };
            foreach (var connection in NetworkServer.connections.Values) connection.Send(message);
        }

        private static void Write(INetworkString log)
        {
            var text = log.GetString();
            // Empty or null text writes nothing.
            if (!string.IsNullOrEmpty(text)) Debug.Log($"[GameLog] {text}");
        }
    }

    [MemoryPackable]
    public partial struct PlayerJoinLog : INetworkString
    {
        public string PlayerName;

        /// <summary>
        /// The localized template takes the player's name as its argument.
        /// </summary>
        public string GetString() => LanguageManager.Text("Script_PlayerJoin").Format(PlayerName);
    }
}
