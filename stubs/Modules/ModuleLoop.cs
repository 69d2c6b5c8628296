// The modules' own hook into the engine stand-in's player loop (a system at the end of Update): each frame it runs pending loads, directors, particle systems and agents.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.LowLevel;
using UnityEngine.Playables;

namespace UnityEngine
{
    internal static class ModuleLoop
    {
        struct ModuleUpdate { }

        static readonly List<Func<float, bool>> s_Steps = new();
        static readonly List<(int frame, Action action)> s_Later = new();

        // The step runs each frame with the frame's delta time until it answers false.
        internal static void Every(Func<float, bool> step) { Hook(); s_Steps.Add(step); }
        internal static void NextFrame(Action action) { Hook(); s_Later.Add((Time.frameCount, action)); }

        // Inserts the modules' system at the end of the Update phase once (again if the loop was replaced since).
        internal static void Hook()
        {
            var loop = LowLevel.PlayerLoop.GetCurrentPlayerLoop();
            if (loop.subSystemList == null) return;
            for (int i = 0; i < loop.subSystemList.Length; i++)
            {
                if (loop.subSystemList[i].type != typeof(UnityEngine.PlayerLoop.Update)) continue;
                var phase = loop.subSystemList[i];
                var subs = phase.subSystemList ?? Array.Empty<PlayerLoopSystem>();
                if (Array.Exists(subs, s => s.type == typeof(ModuleUpdate))) return;
                var list = new List<PlayerLoopSystem>(subs) { new PlayerLoopSystem { type = typeof(ModuleUpdate), updateDelegate = Update } };
                phase.subSystemList = list.ToArray();
                loop.subSystemList[i] = phase;
                LowLevel.PlayerLoop.SetPlayerLoop(loop);
                return;
            }
        }

        static void Update()
        {
            float dt = Time.deltaTime;
            foreach (var later in s_Later.ToArray())
                if (later.frame < Time.frameCount && s_Later.Remove(later)) Safe(later.action);
            PlayableDirector.UpdateAll();
            foreach (var step in s_Steps.ToArray())
            {
                bool keep = false;
                Safe(() => keep = step(dt));
                if (!keep) s_Steps.Remove(step);
            }
        }

        // An exception is logged, as the engine does, and the frame goes on.
        internal static void Safe(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // A component's runtime state, its own per instance: a copy made by Instantiate starts fresh (or from a copy of the original's, when copy is given).
        internal static T Own<T>(Object owner, ref T state, ref int stateOwner, Func<T, T> copy = null) where T : class, new()
        {
            int id = owner.GetInstanceID();
            if (state == null || stateOwner != id)
            {
                state = state != null && copy != null ? copy(state) : new T();
                stateOwner = id;
            }
            return state;
        }

        // A single scene load: every root GameObject not kept by DontDestroyOnLoad goes.
        internal static void DestroySceneObjects()
        {
            foreach (var go in Object.s_Live.Values.OfType<GameObject>().ToList())
                if (!go.m_DestroyPending && !go.m_DontDestroyOnLoad && !go.m_Asset && go.transform.parent == null) Object.DestroyImmediate(go);
        }
    }
}
