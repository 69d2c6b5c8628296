// Stand-in for UnityEngine.Resources: the assets shipped beside the build (Data/Resources), and for any other key a blank placeholder (a new GameObject named after it with the component asked for, or a new asset), never canned data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_Loaded = new();

        // A shipped asset is Data/Resources/<path>.json: a ScriptableObject ("m_Script": its class's full name, then its
        // serialized fields as JsonUtility writes them), or a sprite sheet (a blank texture "width" x "height" cut on a grid of
        // "cellWidth" x "cellHeight", its sprites <name>_<n> numbered row by row from the top left). A folder holds its files' assets.
        static readonly Dictionary<string, Object[]> s_Files = new();
        static string Root => Path.Combine(Application.dataPath, "Resources");

        static Object[] Shipped(string path)
        {
            var file = Path.Combine(Root, path + ".json");
            var folder = Path.Combine(Root, path);
            var files = File.Exists(file) ? new[] { file } : Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal).ToArray() : null;
            return files?.SelectMany(f => s_Files.TryGetValue(f, out var assets) ? assets : s_Files[f] = Read(f)).ToArray();
        }

        static Object[] Read(string file)
        {
            var json = File.ReadAllText(file);
            var name = Path.GetFileNameWithoutExtension(file);
            var root = JsonDocument.Parse(json).RootElement;
            if (root.TryGetProperty("m_Script", out var script))
            {
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(script.GetString())).First(t => t != null);
                return new Object[] { ScriptableObject.CreateInstance(type, json, name) };
            }
            int Int(string key) => root.GetProperty(key).GetInt32();
            var texture = new Texture2D(Int("width"), Int("height")) { name = name };
            int width = Int("cellWidth"), height = Int("cellHeight"), columns = texture.width / width;
            var sprites = Enumerable.Range(0, columns * (texture.height / height)).Select(i =>
            {
                var sprite = Sprite.Create(texture, new Rect(i % columns * width, texture.height - (i / columns + 1) * height, width, height), new Vector2(0.5f, 0.5f));
                sprite.name = name + "_" + i;
                return (Object)sprite;
            });
            return sprites.Prepend(texture).ToArray();
        }

        /// <summary>
        /// Unity's Resources.Load returns null for a path with no asset, while here any path
        /// without a shipped .json file yields a placeholder from Placeholder, or null only for
        /// types it cannot build.
        /// </summary>
        static Object Asset(string path, Type type) =>
            File.Exists(Path.Combine(Root, path + ".json")) ? Shipped(path).FirstOrDefault(type.IsInstanceOfType) : Placeholder(path, type);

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

        public static Object Load(string path) => Asset(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance) => Asset(path, systemTypeInstance);
        public static T Load<T>(string path) where T : Object => (T)Asset(path, typeof(T));
        public static T[] LoadAll<T>(string path) where T : Object =>
            Shipped(path) is { } shipped ? shipped.OfType<T>().ToArray() : Load<T>(path) is { } asset ? new[] { asset } : Array.Empty<T>();
        /// <summary>
        /// For a path with no shipped file or folder, these overloads return the one placeholder
        /// from Load, where Unity returns an empty array.
        /// </summary>
        public static Object[] LoadAll(string path) => Shipped(path) ?? new[] { Load(path) };
        public static Object[] LoadAll(string path, Type systemTypeInstance) => Shipped(path)?.Where(systemTypeInstance.IsInstanceOfType).ToArray() ?? new[] { Load(path, systemTypeInstance) };
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        public static ResourceRequest LoadAsync(string path, Type type)
        {
            // The asset is loaded synchronously before the request is returned, so isDone is
            // already true; in Unity the load runs in the background and completes on a later
            // frame.
            var r = new ResourceRequest { asset = Asset(path, type) };
            r.isDone = true;
            return r;
        }
        /// <summary>
        /// This stub has an empty body and unloads nothing, unlike Unity, which frees the asset's
        /// memory.
        /// </summary>
        public static void UnloadAsset(Object assetToUnload) { }
        /// <summary>
        /// Nothing is released here and the operation is already done when returned, while Unity
        /// unloads unreferenced assets asynchronously.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.isDone = true; return op; }
    }
}
