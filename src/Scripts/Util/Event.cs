using System;
using System.Collections.Generic;

/// <summary>
/// Marks a struct as an event that GlobalEvent and GameEvent carry.
/// </summary>
public interface IEvent
{
}

namespace Scripts.Util
{
    /// <summary>A Processor handler: gets the value and the rest of the chain to pass it on to.</summary>
    public delegate void HandleDelegate<T>(T value, Action<T> next);

    public delegate void HandleDelegate<T1, T2>(T1 value1, T2 value2, Action<T1, T2> next);

    /// <summary>
    /// A list of handlers called in subscription order. A handler added or removed while the event
    /// is invoked takes effect from the next Invoke.
    /// </summary>
    public class Event<T>
    {
        private readonly List<Action<T>> _handlers = new();

        public void Invoke(T value)
        {
            foreach (var handler in _handlers.ToArray()) handler(value);
        }

        public Unobservable Subscribe(Action<T> action)
        {
            _handlers.Add(action);
            return new Unobservable(() => Unsubscribe(action));
        }

        public void Unsubscribe(Action<T> action) => _handlers.Remove(action);

        public void Clear() => _handlers.Clear();
    }

    /// <summary>
    /// Handed back by Subscribe: disposing it unsubscribes, once.
    /// </summary>
    public sealed class Unobservable : IDisposable
    {
        private Action _unsubscribe;

        public Unobservable(Action unsubscribe)
        {
            _unsubscribe = unsubscribe;
        }

        public void Dispose()
        {
            _unsubscribe?.Invoke();
            _unsubscribe = null;
        }
    }
}
