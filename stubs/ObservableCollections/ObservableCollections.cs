// Stand-in for ObservableCollections: ObservableList and ObservableDictionary raising change events, and their R3 bridges (ObserveAdd, ObserveRemove, ...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using R3;

namespace ObservableCollections
{
    public delegate void NotifyCollectionChangedEventHandler<T>(in NotifyCollectionChangedEventArgs<T> e);

    public readonly struct NotifyCollectionChangedEventArgs<T>
    {
        public readonly NotifyCollectionChangedAction Action;
        public readonly T NewItem, OldItem;
        public readonly int NewStartingIndex, OldStartingIndex;

        public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, T newItem = default, T oldItem = default, int newStartingIndex = -1, int oldStartingIndex = -1)
        {
            Action = action; NewItem = newItem; OldItem = oldItem; NewStartingIndex = newStartingIndex; OldStartingIndex = oldStartingIndex;
        }
    }

    public interface IObservableCollection<T> : IReadOnlyCollection<T>
    {
        event NotifyCollectionChangedEventHandler<T> CollectionChanged;
    }

    public interface IReadOnlyObservableList<T> : IReadOnlyList<T>, IObservableCollection<T> { }
    public interface IReadOnlyObservableDictionary<TKey, TValue> : IReadOnlyDictionary<TKey, TValue>, IObservableCollection<KeyValuePair<TKey, TValue>> { }

    public readonly record struct CollectionAddEvent<T>(int Index, T Value);
    public readonly record struct CollectionRemoveEvent<T>(int Index, T Value);
    public readonly record struct CollectionChangedEvent<T>(NotifyCollectionChangedAction Action, T NewItem, T OldItem, int NewStartingIndex, int OldStartingIndex);

    public class ObservableList<T> : IList<T>, IReadOnlyObservableList<T>
    {
        /// <summary>
        /// No lock guards this list, unlike the library's ObservableList, which locks its SyncRoot
        /// around each read and change.
        /// </summary>
        readonly List<T> list;

        public ObservableList() => list = new List<T>();
        public ObservableList(IEnumerable<T> collection) => list = new List<T>(collection);

        public event NotifyCollectionChangedEventHandler<T> CollectionChanged;

        void Raise(NotifyCollectionChangedAction action, T newItem = default, T oldItem = default, int newIndex = -1, int oldIndex = -1)
            => CollectionChanged?.Invoke(new NotifyCollectionChangedEventArgs<T>(action, newItem, oldItem, newIndex, oldIndex));

        public T this[int index]
        {
            get => list[index];
            set
            {
                var old = list[index];
                list[index] = value;
                Raise(NotifyCollectionChangedAction.Replace, value, old, index, index);
            }
        }

        public int Count => list.Count;
        public bool IsReadOnly => false;

        public void Add(T item)
        {
            list.Add(item);
            Raise(NotifyCollectionChangedAction.Add, item, default, list.Count - 1);
        }

        /// <summary>
        /// Raises one Add event per item, each with that item's index, where the library's AddRange
        /// raises a single Add event that carries all the items at once; a CollectionChanged
        /// handler here runs once per item, though ObserveAdd still yields the same sequence of add
        /// events.
        /// </summary>
        public void AddRange(IEnumerable<T> items) { foreach (var item in items) Add(item); }

        public void Insert(int index, T item)
        {
            list.Insert(index, item);
            Raise(NotifyCollectionChangedAction.Add, item, default, index);
        }

        public bool Remove(T item)
        {
            int index = list.IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            var item = list[index];
            list.RemoveAt(index);
            Raise(NotifyCollectionChangedAction.Remove, default, item, -1, index);
        }

        public void Clear()
        {
            list.Clear();
            Raise(NotifyCollectionChangedAction.Reset);
        }

        public bool Contains(T item) => list.Contains(item);
        public int IndexOf(T item) => list.IndexOf(item);
        public void CopyTo(T[] array, int arrayIndex) => list.CopyTo(array, arrayIndex);
        public List<T>.Enumerator GetEnumerator() => list.GetEnumerator();
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }

    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, IReadOnlyObservableDictionary<TKey, TValue>
    {
        readonly Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();

        public event NotifyCollectionChangedEventHandler<KeyValuePair<TKey, TValue>> CollectionChanged;

        void Raise(NotifyCollectionChangedAction action, KeyValuePair<TKey, TValue> newItem = default, KeyValuePair<TKey, TValue> oldItem = default)
            => CollectionChanged?.Invoke(new NotifyCollectionChangedEventArgs<KeyValuePair<TKey, TValue>>(action, newItem, oldItem));

        public TValue this[TKey key]
        {
            get => dictionary[key];
            set
            {
                if (dictionary.TryGetValue(key, out var old))
                {
                    dictionary[key] = value;
                    Raise(NotifyCollectionChangedAction.Replace, new(key, value), new(key, old));
                }
                else Add(key, value);
            }
        }

        public int Count => dictionary.Count;
        public bool IsReadOnly => false;
        public ICollection<TKey> Keys => dictionary.Keys;
        public ICollection<TValue> Values => dictionary.Values;
        IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => dictionary.Keys;
        IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => dictionary.Values;

        public void Add(TKey key, TValue value)
        {
            dictionary.Add(key, value);
            Raise(NotifyCollectionChangedAction.Add, new(key, value));
        }

        public bool Remove(TKey key)
        {
            if (!dictionary.Remove(key, out var old)) return false;
            Raise(NotifyCollectionChangedAction.Remove, default, new(key, old));
            return true;
        }

        public void Clear()
        {
            dictionary.Clear();
            Raise(NotifyCollectionChangedAction.Reset);
        }

        public bool ContainsKey(TKey key) => dictionary.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => dictionary.TryGetValue(key, out value);
        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).Contains(item);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TValue>>)dictionary).CopyTo(array, arrayIndex);
        public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);
        public Dictionary<TKey, TValue>.Enumerator GetEnumerator() => dictionary.GetEnumerator();
        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() => dictionary.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => dictionary.GetEnumerator();
    }
}

namespace R3
{
    using global::ObservableCollections;

    public static class ObservableCollectionR3Extensions
    {
        static Observable<TEvent> Observe<T, TEvent>(IObservableCollection<T> source, CancellationToken cancellationToken, Func<NotifyCollectionChangedEventArgs<T>, (bool, TEvent)> select)
            => Observable.Create<TEvent>(observer =>
            {
                NotifyCollectionChangedEventHandler<T> handler = (in NotifyCollectionChangedEventArgs<T> e) =>
                {
                    var (pass, value) = select(e);
                    if (pass) observer.OnNext(value);
                };
                source.CollectionChanged += handler;
                var registration = cancellationToken.Register(() => observer.OnCompleted());
                return Disposable.Create(() => { registration.Dispose(); source.CollectionChanged -= handler; });
            });

        public static Observable<CollectionAddEvent<T>> ObserveAdd<T>(this IObservableCollection<T> source, CancellationToken cancellationToken = default)
            => Observe(source, cancellationToken, e => (e.Action == NotifyCollectionChangedAction.Add, new CollectionAddEvent<T>(e.NewStartingIndex, e.NewItem)));

        public static Observable<CollectionRemoveEvent<T>> ObserveRemove<T>(this IObservableCollection<T> source, CancellationToken cancellationToken = default)
            => Observe(source, cancellationToken, e => (e.Action == NotifyCollectionChangedAction.Remove, new CollectionRemoveEvent<T>(e.OldStartingIndex, e.OldItem)));

        public static Observable<CollectionChangedEvent<T>> ObserveChanged<T>(this IObservableCollection<T> source, CancellationToken cancellationToken = default)
            => Observe(source, cancellationToken, e => (true, new CollectionChangedEvent<T>(e.Action, e.NewItem, e.OldItem, e.NewStartingIndex, e.OldStartingIndex)));

        public static Observable<int> ObserveCountChanged<T>(this IObservableCollection<T> source, bool notifyCurrentCount = false, CancellationToken cancellationToken = default)
        {
            var changes = Observe(source, cancellationToken, e => (e.Action != NotifyCollectionChangedAction.Replace && e.Action != NotifyCollectionChangedAction.Move, source.Count));
            return notifyCurrentCount ? changes.Prepend(() => source.Count) : changes;
        }
    }
}
namespace ObservableCollections.R3 { internal static class ImportedOnly { } }
