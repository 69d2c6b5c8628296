using System;
using UnityEngine;

namespace CyvaVan.Util
{
    /// <summary>
    /// An asset under Resources/ named by its path, loaded the first time Value is read.
    /// </summary>
    [Serializable]
    public class LazyResource<T> where T : UnityEngine.Object
    {
        [SerializeField] private string path;
        private T _value;

        public LazyResource(string path)
        {
            this.path = path;
        }

        public string Path => path;

        public T Value => _value ? _value : _value = Resources.Load<T>(path);

        public static implicit operator LazyResource<T>(string path) => new(path);
        public static implicit operator T(LazyResource<T> lazy) => lazy?.Value;
    }
}
