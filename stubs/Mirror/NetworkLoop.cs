// Stand-in for Mirror's NetworkLoop: the network update at the end of the player loop's PreLateUpdate, where the host's client handles what the server sent it.
using System;
using System.Linq;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace Mirror
{
    internal static class NetworkLoop
    {
        // Added once to the current loop (Mirror adds it at boot; the stand-in's boot runs only the game's assembly).
        internal static void Install()
        {
            var loop = PlayerLoop.GetCurrentPlayerLoop();
            var phases = loop.subSystemList ?? Array.Empty<PlayerLoopSystem>();
            int index = Array.FindIndex(phases, p => p.type == typeof(PreLateUpdate));
            if (index < 0) return;
            var systems = phases[index].subSystemList ?? Array.Empty<PlayerLoopSystem>();
            if (systems.Any(s => s.type == typeof(NetworkLoop))) return;
            phases[index].subSystemList = systems.Append(new PlayerLoopSystem { type = typeof(NetworkLoop), updateDelegate = NetworkLateUpdate }).ToArray();
            PlayerLoop.SetPlayerLoop(loop);
        }

        static void NetworkLateUpdate() => NetworkClient.NetworkLateUpdate();
    }
}
