using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace CyvaVan.Util
{
    /// <summary>
    /// An Addressables asset named by its key (kept in Path), loaded the first time Value is read.
    /// </summary>
    [Serializable]
    public class LazyAddressable<T> where T : UnityEngine.Object
    {
        [SerializeField] private string path;
        private T _value;

        public LazyAddressable(string path)
        {
            this.path = path;
        }

        public string Path => path;

        public T Value => _value ? _value : _value = Addressables.LoadAssetAsync<T>(path).WaitForCompletion();

        public static implicit operator LazyAddressable<T>(string path) => new(path);
        public static implicit operator T(LazyAddressable<T> lazy) => lazy?.Value;
        public static explicit operator string(LazyAddressable<T> lazy) => lazy?.Path;
    }
}
