using System.Collections.Generic;
using R3;

namespace Scripts.Util.State
{
    /// <summary>
    /// A flag held on by callers: it is active while at least one caller that called Active has not
    /// called DeActive. Each caller counts once.
    /// </summary>
    public class State
    {
        /// <summary>One caller's hold on the state.</summary>
        public sealed class Requester
        {
        }

        private readonly Dictionary<object, Requester> _requesters = new();
        private readonly ReactiveProperty<bool> _value = new(false);

        public bool Value => _requesters.Count > 0;

        public void Active(object caller)
        {
            _requesters.TryAdd(caller, new Requester());
            _value.Value = Value;
        }

        public void DeActive(object caller)
        {
            _requesters.Remove(caller);
            _value.Value = Value;
        }

        public bool IsActivatedFrom(object caller) => _requesters.ContainsKey(caller);

        public Dictionary<object, Requester> GetRequesters() => _requesters;

        public ReadOnlyReactiveProperty<bool> ToReactiveState() => _value;

        public static implicit operator bool(State state) => state.Value;
    }
}
