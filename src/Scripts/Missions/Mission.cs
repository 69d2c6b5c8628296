/*
 * Tracks a one-shot goal over an observable state: each state notification checks the objective,
 * and the first pass marks the mission complete, raises OnCompleted and disposes it. Disposal,
 * whether from completion, ForceComplete or a direct call, runs once: it detaches from and
 * disposes the state, raises OnEnd, then clears both events, so OnCompleted, when raised, comes
 * before OnEnd.
 */
using System;
using Scripts.Util;

namespace Scripts.Missions
{
    public sealed class Mission<T> : IDisposable
    {
        public event Action OnCompleted;
        public event Action OnEnd;

        public bool IsCompleted { get; private set; }
        public bool IsDisposed { get; private set; }

        public readonly Observable<T> State;
        private readonly Func<T, bool> _missionObjective;

        public Mission(T initialState, Func<T, bool> missionObjective)
        {
            IsCompleted = false;
            IsDisposed = false;

            OnCompleted = null;
            OnEnd = null;

            State = new Observable<T>(initialState);
            _missionObjective = missionObjective;

            State.Subscribe(OnStateUpdated);
        }

        private void OnStateUpdated(T state)
        {
            if (IsDisposed) return;

            // Checks the current State.Value, not the notified argument; a false result leaves the
            // mission running.
            if (!_missionObjective(State.Value)) return;

            IsCompleted = true;
            OnCompleted?.Invoke();
            Dispose();
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;

            State.Unsubscribe(OnStateUpdated);
            State.Dispose();

            OnEnd?.Invoke();

            OnCompleted = null;
            OnEnd = null;
        }

        public void ForceComplete()
        {
            if (IsCompleted || IsDisposed) return;
            IsCompleted = true;
            OnCompleted?.Invoke();

            Dispose();
        }
    }
}
