// Stand-in for R3's Unity parts: the player-loop frame and time providers set as ObservableSystem defaults, SerializableReactiveProperty, AddTo(Component/GameObject), UnityEvent.AsObservable.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace R3
{
    /// <summary>
    /// A module initializer installs these player-loop frame and time providers as R3's defaults
    /// and sends unhandled exceptions to Debug.LogException. Each frame, the time provider's timers
    /// add the scaled delta time and fire once elapsed reaches the due time; a periodic timer then
    /// restarts with its period. AddTo disposes when the GameObject is destroyed, and UnityEvent
    /// observables add and remove a listener.
    /// </summary>
    public sealed class UnityFrameProvider : FrameProvider
    {
        public static readonly UnityFrameProvider Update = new(PlayerLoopTiming.Update);

        readonly PlayerLoopTiming timing;
        UnityFrameProvider(PlayerLoopTiming timing) => this.timing = timing;

        public override long GetFrameCount() => Time.frameCount;

        public override void Register(IFrameRunnerWorkItem callback)
            => PlayerLoopHelper.AddAction(timing, () =>
            {
                try { return callback.MoveNext(Time.frameCount); }
                catch (Exception e) { ObservableSystem.GetUnhandledExceptionHandler().Invoke(e); return false; }
            });
    }

    // Timers counted in frames of the engine's Time (scaled or not), on the player loop.
    public sealed class UnityTimeProvider : TimeProvider
    {
        public static readonly UnityTimeProvider Update = new(PlayerLoopTiming.Update, false);

        readonly PlayerLoopTiming timing;
        readonly bool unscaled;
        UnityTimeProvider(PlayerLoopTiming timing, bool unscaled) { this.timing = timing; this.unscaled = unscaled; }

        float DeltaTime => unscaled ? Time.unscaledDeltaTime : Time.deltaTime;

        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => (long)((unscaled ? Time.unscaledTimeAsDouble : Time.timeAsDouble) * TimeSpan.TicksPerSecond);

        public override ITimer CreateTimer(TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period)
            => new FrameTimer(this, callback, state, dueTime, period);

        sealed class FrameTimer : ITimer
        {
            readonly UnityTimeProvider provider;
            readonly TimerCallback callback;
            readonly object state;
            double due, period, elapsed;
            bool running, disposed, scheduled;

            public FrameTimer(UnityTimeProvider provider, TimerCallback callback, object state, TimeSpan dueTime, TimeSpan period)
            {
                this.provider = provider;
                this.callback = callback;
                this.state = state;
                Change(dueTime, period);
            }

            public bool Change(TimeSpan dueTime, TimeSpan period)
            {
                if (disposed) return false;
                due = dueTime.TotalSeconds;
                this.period = period == Timeout.InfiniteTimeSpan ? -1 : period.TotalSeconds;
                elapsed = 0;
                running = dueTime != Timeout.InfiniteTimeSpan;
                if (running && !scheduled)
                {
                    scheduled = true;
                    PlayerLoopHelper.AddAction(provider.timing, Tick);
                }
                return true;
            }

            bool Tick()
            {
                if (disposed || !running) { scheduled = false; return false; }
                elapsed += provider.DeltaTime;
                if (elapsed < due) return true;
                if (period < 0) running = false;
                else { elapsed -= due; due = Math.Max(period, 1e-6); }
                callback(state);
                if (!running || disposed) { scheduled = false; return false; }
                return true;
            }

            public void Dispose() => disposed = true;
            public System.Threading.Tasks.ValueTask DisposeAsync() { disposed = true; return default; }
        }
    }

    [Serializable]
    public class SerializableReactiveProperty<T> : ReactiveProperty<T>
    {
        public SerializableReactiveProperty() : base(default) { }
        public SerializableReactiveProperty(T value) : base(value) { }
    }

    public static class UnityDisposableExtensions
    {
        public static T AddTo<T>(this T disposable, Component component) where T : IDisposable
        {
            if (component == null) { disposable.Dispose(); return disposable; }
            return disposable.AddTo(component.gameObject);
        }

        public static T AddTo<T>(this T disposable, GameObject gameObject) where T : IDisposable
        {
            gameObject.GetCancellationTokenOnDestroy().Register(() => disposable.Dispose());
            return disposable;
        }
    }

    static class UnityProviderInitializer
    {
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void SetDefaultObservableSystem()
        {
            ObservableSystem.RegisterUnhandledExceptionHandler(e => Debug.LogException(e));
            ObservableSystem.DefaultFrameProvider = UnityFrameProvider.Update;
            ObservableSystem.DefaultTimeProvider = UnityTimeProvider.Update;
        }
    }
}

namespace R3.Triggers { internal static class ImportedOnly { } }

namespace R3
{
    public static class UnityEventExtensions
    {
        public static Observable<Unit> AsObservable(this UnityEngine.Events.UnityEvent unityEvent, CancellationToken cancellationToken = default)
            => Observable.FromEvent<UnityEngine.Events.UnityAction>(h => new UnityEngine.Events.UnityAction(h), h => unityEvent.AddListener(h), h => unityEvent.RemoveListener(h), cancellationToken);

        public static Observable<T> AsObservable<T>(this UnityEngine.Events.UnityEvent<T> unityEvent, CancellationToken cancellationToken = default)
            => Observable.FromEvent<UnityEngine.Events.UnityAction<T>, T>(h => new UnityEngine.Events.UnityAction<T>(h), h => unityEvent.AddListener(h), h => unityEvent.RemoveListener(h), cancellationToken);
    }
}
