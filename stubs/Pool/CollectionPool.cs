// Stand-in for UnityEngine.Pool: CollectionPool, ListPool, HashSetPool and PooledObject, really pooling cleared collections.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    /// <summary>
    /// Pools cleared collections per collection type with no size cap and throws on a second
    /// release of the same object; a PooledObject returns its collection on Dispose.
    /// </summary>
    public struct PooledObject<T> : IDisposable where T : class
    {
        readonly T _value;
        readonly Action<T> _release;

        internal PooledObject(T value, Action<T> release) { _value = value; _release = release; }

        void IDisposable.Dispose() => _release?.Invoke(_value);
    }

    public class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        static readonly Stack<TCollection> s_Pool = new();
        static readonly HashSet<TCollection> s_Free = new(ReferenceEqualityComparer.Instance);

        public static TCollection Get()
        {
            if (s_Pool.Count == 0) return new TCollection();
            var c = s_Pool.Pop();
            s_Free.Remove(c);
            return c;
        }

        public static PooledObject<TCollection> Get(out TCollection value)
        {
            value = Get();
            return new PooledObject<TCollection>(value, Release);
        }

        public static void Release(TCollection toRelease)
        {
            if (toRelease == null) return;
            if (!s_Free.Add(toRelease))
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            toRelease.Clear();
            s_Pool.Push(toRelease);
        }
    }

    public class ListPool<T> : CollectionPool<List<T>, T> { }

    public class HashSetPool<T> : CollectionPool<HashSet<T>, T> { }
}
