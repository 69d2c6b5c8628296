// Stand-in for Unity Addressables (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement): a key gives a blank placeholder, done at once; there is no catalog.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        internal AsyncOperationHandle(TObject result) { Result = result; }

        public TObject Result { get; }
        public bool IsDone => true;
        public float PercentComplete => 1f;
        public AsyncOperationStatus Status => AsyncOperationStatus.Succeeded;
        public Task<TObject> Task => System.Threading.Tasks.Task.FromResult(Result);
        public TObject WaitForCompletion() => Result;
        public bool IsValid() => true;
        public TaskAwaiter<TObject> GetAwaiter() => Task.GetAwaiter();

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add => value?.Invoke(this);
            remove { }
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<(string, Type), Object> s_Loaded = new();

        static string Key(object key) => key is IResourceLocation l ? l.PrimaryKey : key?.ToString();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var k = (Key(key), typeof(TObject));
            if (!s_Loaded.TryGetValue(k, out var asset) || asset == null)
                s_Loaded[k] = asset = ModuleLoop.Placeholder(typeof(TObject), k.Item1);
            return new AsyncOperationHandle<TObject>((TObject)(object)asset);
        }

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null) =>
            new(new List<IResourceLocation>());

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false) =>
            new((GameObject)Object.Instantiate(LoadAssetAsync<GameObject>(key).Result, parent, instantiateInWorldSpace));

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Vector3 position, Quaternion rotation, Transform parent = null) =>
            new((GameObject)Object.Instantiate(LoadAssetAsync<GameObject>(key).Result, position, rotation, parent));

        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance == null) return false;
            Object.Destroy(instance);
            return true;
        }

        public static void Release<TObject>(TObject obj) { }
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { }
    }
}
