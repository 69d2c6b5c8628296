using System;
using UnityEngine;

namespace Scripts.Util
{
    /// <summary>
    /// A value that tells its subscribers whenever it is set to a different value.
    /// </summary>
    [Serializable]
    public class Observable<T> : IDisposable
    {
        [SerializeField] private T value;
        private readonly Event<T> _changed = new();

        // The engine's serializer makes a prefab's copy through this, so the copy has its change event.
        private Observable() { }

        public Observable(T value)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                _changed.Invoke(value);
            }
        }

        /// <summary>Tells the subscribers the current value again, even though it did not change.</summary>
        public void ForceNotify() => _changed.Invoke(value);

        public Unobservable Subscribe(Action<T> action) => _changed.Subscribe(action);

        public void Unsubscribe(Action<T> action) => _changed.Unsubscribe(action);

        public void Clear() => _changed.Clear();

        public void Dispose() => _changed.Clear();
    }
}
