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
        string PrimaryKey { get; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<TObject>
    {
        internal AsyncOperationHandle(TObject result) { Result = result; }

        public TObject Result { get; }
        public Task<TObject> Task => System.Threading.Tasks.Task.FromResult(Result);
        public TObject WaitForCompletion() => Result;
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
        static string Key(object key) => key is IResourceLocation l ? l.PrimaryKey : key?.ToString();

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            return new AsyncOperationHandle<TObject>((TObject)(object)Resources.Placeholder(Key(key), typeof(TObject)));
        }

        /// <summary>
        /// In this stub every key gives an empty list, whereas Unity returns the catalog's
        /// locations that match the key.
        /// </summary>
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null) =>
            new(new List<IResourceLocation>());

    }
}
