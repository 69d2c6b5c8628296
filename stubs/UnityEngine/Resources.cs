// Stand-in for UnityEngine.Resources: a key gives a blank placeholder (a new GameObject named after it with the component asked for, or a new asset), never canned data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_Loaded = new();

        internal static Object Placeholder(string path, Type type)
        {
            if (s_Loaded.TryGetValue((path, type), out var o) && o) return o;
            var name = path.Split('/').Last();
            if (type == typeof(Object) || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
            {
                // One placeholder GameObject per path, as a prefab is one asset whatever type it is loaded as.
                var go = s_Loaded.Where(x => x.Key.Item1 == path && x.Value).Select(x => x.Value as GameObject ?? (x.Value as Component)?.gameObject).FirstOrDefault(x => x)
                         ?? new GameObject(name) { m_Asset = true };
                o = type == typeof(Object) || type == typeof(GameObject) ? go : type == typeof(Transform) ? go.transform : go.GetComponent(type) ?? go.AddComponent(type);
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract) o = ScriptableObject.CreateInstance(type);
            else if (type == typeof(Material)) o = new Material(Shader.Find("Sprites/Default"));
            else if (type == typeof(Texture2D) || type == typeof(Texture)) o = new Texture2D(4, 4);
            else if (type == typeof(Sprite)) o = Sprite.Create(new Texture2D(100, 100), new Rect(0, 0, 100, 100), new Vector2(0.5f, 0.5f));
            else if (type == typeof(TextAsset)) o = new TextAsset("");
            else if (type.IsAbstract) return null;
            else if (type.GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, Type.EmptyTypes) != null) o = (Object)Activator.CreateInstance(type, true);
            else return null;
            o.name = name;
            return s_Loaded[(path, type)] = o;
        }

        public static Object Load(string path) => Placeholder(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance) => Placeholder(path, systemTypeInstance);
        public static T Load<T>(string path) where T : Object => (T)Placeholder(path, typeof(T));
        public static T[] LoadAll<T>(string path) where T : Object => Load<T>(path) is { } asset ? new[] { asset } : Array.Empty<T>();
        public static Object[] LoadAll(string path) => new[] { Load(path) };
        public static Object[] LoadAll(string path, Type systemTypeInstance) => new[] { Load(path, systemTypeInstance) };
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var r = new ResourceRequest { asset = Placeholder(path, type) };
            r.isDone = true;
            return r;
        }
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.isDone = true; return op; }
    }
}
