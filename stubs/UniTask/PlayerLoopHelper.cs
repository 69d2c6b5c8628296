// Stand-in for UniTask's PlayerLoopHelper: runners inserted into the engine's player loop, one per PlayerLoopTiming.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.LowLevel;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming
    {
        Initialization = 0, LastInitialization = 1, EarlyUpdate = 2, LastEarlyUpdate = 3, FixedUpdate = 4, LastFixedUpdate = 5,
        PreUpdate = 6, LastPreUpdate = 7, Update = 8, LastUpdate = 9, PreLateUpdate = 10, LastPreLateUpdate = 11,
        PostLateUpdate = 12, LastPostLateUpdate = 13, TimeUpdate = 14, LastTimeUpdate = 15,
    }

    public enum DelayType { DeltaTime, UnscaledDeltaTime, Realtime }

    public static class PlayerLoopHelper
    {
        struct UniTaskLoopRunner { }

        static readonly Type[] Phases =
        {
            typeof(UnityEngine.PlayerLoop.Initialization), typeof(UnityEngine.PlayerLoop.EarlyUpdate), typeof(UnityEngine.PlayerLoop.FixedUpdate),
            typeof(UnityEngine.PlayerLoop.PreUpdate), typeof(UnityEngine.PlayerLoop.Update), typeof(UnityEngine.PlayerLoop.PreLateUpdate),
            typeof(UnityEngine.PlayerLoop.PostLateUpdate), typeof(UnityEngine.PlayerLoop.TimeUpdate),
        };

        static readonly List<Func<bool>>[] waiting = new List<Func<bool>>[16];
        static readonly List<Func<bool>>[] spare = new List<Func<bool>>[16];
        static bool installed;

        // Runs item once per frame at the timing from the next run on, until it returns false.
        public static void AddAction(PlayerLoopTiming timing, Func<bool> item)
        {
            // The runners are installed here on first use; UniTask installs them at startup and
            // also inserts a queue for yielded continuations beside each runner, which this stub
            // lacks.
            Install();
            waiting[(int)timing].Add(item);
        }

        static void Install()
        {
            if (installed) return;
            installed = true;
            for (int i = 0; i < 16; i++) { waiting[i] = new List<Func<bool>>(); spare[i] = new List<Func<bool>>(); }
            var loop = PlayerLoop.GetCurrentPlayerLoop();
            var phases = loop.subSystemList ?? Array.Empty<PlayerLoopSystem>();
            for (int p = 0; p < phases.Length; p++)
            {
                int index = Array.IndexOf(Phases, phases[p].type);
                if (index < 0) continue;
                var list = new List<PlayerLoopSystem> { Runner(index * 2) };
                if (phases[p].subSystemList != null) list.AddRange(phases[p].subSystemList);
                list.Add(Runner(index * 2 + 1));
                phases[p].subSystemList = list.ToArray();
            }
            loop.subSystemList = phases;
            PlayerLoop.SetPlayerLoop(loop);
        }

        static PlayerLoopSystem Runner(int timing) => new PlayerLoopSystem { type = typeof(UniTaskLoopRunner), updateDelegate = () => Run(timing) };

        static void Run(int timing)
        {
            var items = waiting[timing];
            if (items.Count == 0) return;
            waiting[timing] = spare[timing];
            foreach (var item in items)
            {
                bool keep;
                try { keep = item(); }
                catch (Exception e) { Debug.LogException(e); keep = false; }
                if (keep) waiting[timing].Add(item);
            }
            items.Clear();
            spare[timing] = items;
        }
    }
}
