// The engine stand-in's own driver, for start/ and tests: boot an assembly, run frames.
using System;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineDriver
    {
        static readonly RuntimeInitializeLoadType[] BootOrder =
        {
            RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad,
            RuntimeInitializeLoadType.AfterSceneLoad,
        };

        public static int FrameCount { get; private set; }

        /// <summary>Runs the assembly's [RuntimeInitializeOnLoadMethod] methods by load type.</summary>
        public static void Boot(Assembly assembly)
        {
            Application.isPlaying = true;
            UnitySynchronizationContext.Ensure();
            var methods = assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null && !x.m.ContainsGenericParameters && x.m.GetParameters().Length == 0)
                .ToList();
            // No scene is loaded between the BeforeSceneLoad and AfterSceneLoad groups, unlike
            // Unity, which loads the first scene between them.
            foreach (var type in BootOrder)
                foreach (var (m, _) in methods.Where(x => x.a.loadType == type))
                {
                    try { m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
        }

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            FrameCount++;
            Engine.Frame();
        }

        /// <summary>Runs frames until Application.Quit or the count; returns the frames run.</summary>
        public static int Run(int maxFrames)
        {
            int run = 0;
            while (run < maxFrames && !Application.isQuitRequested)
            {
                Frame();
                run++;
            }
            return run;
        }
    }
}
