// Stand-in for UnityEngine.SceneManagement: scenes by name with no scene files (a loaded scene starts empty); loads fire sceneLoaded, sceneUnloaded and activeSceneChanged.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scenes are tracked by handle in a dictionary of names and loaded flags plus a list of loaded
    /// handles. A load runs a frame later: Single mode destroys scene objects and unloads every
    /// loaded scene. The load then adds a new handle, may switch the active scene and raises the
    /// events.
    /// </summary>
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene : IEquatable<Scene>
    {
        internal int handle;

        public string name => SceneManager.Info(handle)?.Name;
        public bool isLoaded => SceneManager.Info(handle)?.Loaded ?? false;
        public bool isSubScene { get; set; }
        public bool IsValid() => SceneManager.Info(handle) != null;
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneInfo { public string Name; public bool Loaded; }

        static readonly Dictionary<int, SceneInfo> s_Scenes = new() { [-1] = new SceneInfo { Name = "DontDestroyOnLoad", Loaded = true }, [1] = new SceneInfo { Name = "", Loaded = true } };
        static readonly List<int> s_Loaded = new() { 1 };
        static int s_Active = 1, s_Next = 2;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneInfo Info(int handle) => s_Scenes.TryGetValue(handle, out var info) ? info : null;

        public static Scene GetActiveScene() => new Scene { handle = s_Active };

        public static Scene GetSceneByName(string name)
        {
            foreach (var h in s_Loaded) if (s_Scenes[h].Name == name) return new Scene { handle = h };
            return default;
        }

        // As in the engine, the load happens on the next frame.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => ModuleLoop.NextFrame(() => Load(sceneName, mode));

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            ModuleLoop.NextFrame(() => { Load(sceneName, mode); op.isDone = true; });
            return op;
        }

        static void Load(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                ModuleLoop.DestroySceneObjects();
                foreach (var h in s_Loaded.ToArray()) Unload(new Scene { handle = h });
            }
            // Any name loads here as an empty scene, whereas Unity refuses a scene that is not in
            // the build settings.
            int handle = s_Next++;
            s_Scenes[handle] = new SceneInfo { Name = sceneName, Loaded = true };
            s_Loaded.Add(handle);
            var scene = new Scene { handle = handle };
            if (mode == LoadSceneMode.Single || s_Loaded.Count == 1)
            {
                var old = GetActiveScene();
                s_Active = handle;
                activeSceneChanged?.Invoke(old, scene);
            }
            sceneLoaded?.Invoke(scene, mode);
        }

        static void Unload(Scene scene)
        {
            if (!s_Loaded.Remove(scene.handle)) return;
            s_Scenes[scene.handle].Loaded = false;
            sceneUnloaded?.Invoke(scene);
        }
    }
}

namespace UnityEngine
{
    using UnityEngine.SceneManagement;

    public sealed partial class GameObject
    {
        // An asset is in no scene; a kept GameObject is in the DontDestroyOnLoad scene; any other is in the active scene (objects of an unloaded scene are destroyed).
        public Scene scene
        {
            get
            {
                var root = transform.root.gameObject;
                return new Scene { handle = root.m_Asset ? 0 : root.m_DontDestroyOnLoad ? -1 : SceneManager.GetActiveScene().handle };
            }
        }
    }
}
