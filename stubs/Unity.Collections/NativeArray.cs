// Stand-in for Unity.Collections' NativeArray<T>: a managed array with the native container's surface.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        private T[] _items;

        /// <summary>
        /// The allocator is ignored.
        /// </summary>
        public NativeArray(int length, Allocator allocator) { _items = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { _items = (T[])array.Clone(); }

        public bool IsCreated => _items != null;
        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
            => Array.Copy(src, srcIndex, dst._items, dstIndex, length);

        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
            => Array.Copy(src._items, srcIndex, dst._items, dstIndex, length);

        /// <summary>
        /// Only nulls this copy's reference, so other copies stay usable, unlike Unity, where
        /// disposing frees the memory for all copies.
        /// </summary>
        public void Dispose() => _items = null;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute { }
}
