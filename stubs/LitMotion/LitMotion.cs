// Stand-in for LitMotion: LMotion builders, MotionHandle and schedulers, with motions stepped on the engine's player loop.
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using LitMotion.Adapters;
using UnityEngine;

namespace LitMotion
{
    public enum Ease
    {
        Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic, InQuart, OutQuart, InOutQuart,
        InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo, InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic,
        InBack, OutBack, InOutBack, InBounce, OutBounce, InOutBounce, CustomAnimationCurve,
    }

    public static class EaseUtility
    {
        public static float Evaluate(float t, Ease ease) => DG.Tweening.EaseManager.Evaluate((DG.Tweening.Ease)((int)ease + 1), null, t, 1.70158f);
    }

    public enum LoopType { Restart, Flip, Incremental, Yoyo }
    public enum DelayType { FirstLoop, EveryLoop }

    public interface IMotionOptions { }
    public struct NoOptions : IMotionOptions { }
    public struct IntegerOptions : IMotionOptions { }
    public struct ShakeOptions : IMotionOptions { public int Frequency; public float DampingRatio; }

    public interface IMotionScheduler { }

    internal sealed class PlayerLoopMotionScheduler : IMotionScheduler
    {
        public readonly PlayerLoopTiming Timing;
        public readonly Func<float> DeltaTime;
        public PlayerLoopMotionScheduler(PlayerLoopTiming timing, Func<float> deltaTime) { Timing = timing; DeltaTime = deltaTime; }
    }

    public static class MotionScheduler
    {
        public static readonly IMotionScheduler Update = new PlayerLoopMotionScheduler(PlayerLoopTiming.Update, () => Time.deltaTime);
        public static readonly IMotionScheduler UpdateIgnoreTimeScale = new PlayerLoopMotionScheduler(PlayerLoopTiming.Update, () => Time.unscaledDeltaTime);
        /// <summary>
        /// Steps by Time.unscaledDeltaTime exactly as UpdateIgnoreTimeScale does in this stub,
        /// unlike LitMotion, whose UpdateRealtime advances by the change in
        /// Time.realtimeSinceStartup.
        /// </summary>
        public static readonly IMotionScheduler UpdateRealtime = new PlayerLoopMotionScheduler(PlayerLoopTiming.Update, () => Time.unscaledDeltaTime);
        public static readonly IMotionScheduler LateUpdate = new PlayerLoopMotionScheduler(PlayerLoopTiming.PreLateUpdate, () => Time.deltaTime);
        public static readonly IMotionScheduler FixedUpdate = new PlayerLoopMotionScheduler(PlayerLoopTiming.FixedUpdate, () => Time.fixedDeltaTime);
        public static IMotionScheduler DefaultScheduler = Update;
    }

    // A running motion: a timeline whose eased progress is handed to its binding.
    internal sealed class Motion
    {
        public float Duration, Delay, Elapsed;
        public int Loops = 1;
        public LoopType LoopType;
        public DelayType DelayType;
        public Ease Ease;
        public AnimationCurve Curve;
        public Action<float, int> Apply;
        public Action OnComplete;
        public Action<bool> Ended;
        public bool Active = true, Owned;

        public float Full => Loops < 0 ? float.PositiveInfinity : Delay + Duration * Loops;

        public void Evaluate(float time)
        {
            Elapsed = time;
            // No value is applied during the delay, and the delay is waited only once, before the
            // first loop. DelayType is never read, so EveryLoop acts as FirstLoop in this stub,
            // unlike LitMotion, which waits the delay before every loop under EveryLoop.
            if (time < Delay) return;
            float p = time - Delay;
            int loop;
            float t;
            if (Duration <= 0f) { loop = Math.Max(0, Loops - 1); t = 1f; }
            else
            {
                loop = (int)(p / Duration);
                t = (p - loop * Duration) / Duration;
                if (Loops >= 0 && loop >= Loops) { loop = Loops - 1; t = 1f; }
            }
            if ((LoopType == LoopType.Yoyo || LoopType == LoopType.Flip) && loop % 2 == 1) t = 1f - t;
            Apply(Ease == Ease.CustomAnimationCurve ? Curve.Evaluate(t) : DG.Tweening.EaseManager.Evaluate((DG.Tweening.Ease)((int)Ease + 1), null, t, 1.70158f), LoopType == LoopType.Incremental ? loop : 0);
        }

        public bool Step(float dt)
        {
            if (!Active || Owned) return false;
            try { Evaluate(Elapsed + dt); }
            catch (Exception e) { Debug.LogException(e); Cancel(); return false; }
            if (Elapsed >= Full) { Finish(); return false; }
            return true;
        }

        void Finish()
        {
            Active = false;
            OnComplete?.Invoke();
            Ended?.Invoke(true);
        }

        public void Complete()
        {
            if (!Active) return;
            Evaluate(Loops < 0 ? Delay + Duration : Full);
            Finish();
        }

        public void Cancel()
        {
            if (!Active) return;
            Active = false;
            Ended?.Invoke(false);
        }
    }

    public struct MotionHandle
    {
        internal Motion motion;
        internal MotionHandle(Motion motion) => this.motion = motion;

        public bool IsActive() => motion != null && motion.Active;
        public void Cancel() { Check(); motion.Cancel(); }
        public void Complete() { Check(); motion.Complete(); }
        public bool TryCancel() { if (!IsActive()) return false; motion.Cancel(); return true; }

        void Check() { if (!IsActive()) throw new InvalidOperationException("Motion has been destroyed or no longer exists."); }
    }

    public static class MotionHandleExtensions
    {
        public static MotionHandle AddTo(this MotionHandle handle, GameObject gameObject)
        {
            gameObject.GetCancellationTokenOnDestroy().Register(() => handle.TryCancel());
            return handle;
        }

        public static MotionHandle AddTo(this MotionHandle handle, Component component) => handle.AddTo(component.gameObject);

        public static UniTask ToUniTask(this MotionHandle handle, CancellationToken cancellationToken = default)
        {
            if (!handle.IsActive()) return UniTask.CompletedTask;
            if (cancellationToken.IsCancellationRequested) { handle.Cancel(); return UniTask.FromCanceled(cancellationToken); }
            var p = new Promise<AsyncUnit>();
            var registration = cancellationToken.Register(() => { handle.TryCancel(); p.TrySetCanceled(cancellationToken); });
            handle.motion.Ended += _ => { registration.Dispose(); p.TrySetResult(default); };
            return new UniTask(p);
        }

        public static MotionAwaiter GetAwaiter(this MotionHandle handle) => new MotionAwaiter(handle.ToUniTask().GetAwaiter());
    }

    public readonly struct MotionAwaiter : System.Runtime.CompilerServices.ICriticalNotifyCompletion
    {
        readonly UniTask.Awaiter awaiter;
        internal MotionAwaiter(UniTask.Awaiter awaiter) => this.awaiter = awaiter;
        public MotionAwaiter GetAwaiter() => this;
        public bool IsCompleted => awaiter.IsCompleted;
        public void GetResult() => awaiter.GetResult();
        public void OnCompleted(Action continuation) => awaiter.OnCompleted(continuation);
        public void UnsafeOnCompleted(Action continuation) => awaiter.OnCompleted(continuation);
    }

    public sealed class MotionSettings<TValue, TOptions>
    {
        public TValue Start, End;
        public TOptions Options;
        public float Duration, Delay;
        public int Loops = 1;
        public LoopType LoopType;
        public DelayType DelayType;
        public Ease Ease;
        public AnimationCurve Curve;
        public IMotionScheduler Scheduler;
        public Action OnComplete;
    }

    public struct MotionBuilder<TValue, TOptions, TAdapter> where TAdapter : struct, IMotionAdapter<TValue, TOptions>
    {
        internal MotionSettings<TValue, TOptions> settings;
        internal MotionBuilder(MotionSettings<TValue, TOptions> settings) => this.settings = settings;

        public MotionBuilder<TValue, TOptions, TAdapter> WithEase(Ease ease) { settings.Ease = ease; return this; }
        public MotionBuilder<TValue, TOptions, TAdapter> WithEase(AnimationCurve animationCurve) { settings.Ease = Ease.CustomAnimationCurve; settings.Curve = animationCurve; return this; }
        /// <summary>
        /// skipValuesDuringDelay and useCachedDelayValue are ignored in this stub, and values are
        /// always skipped during the delay because Motion.Evaluate returns before Apply; LitMotion
        /// instead applies values during the delay when skipValuesDuringDelay is false.
        /// </summary>
        public MotionBuilder<TValue, TOptions, TAdapter> WithDelay(float delay, DelayType delayType = DelayType.FirstLoop, bool skipValuesDuringDelay = true, bool useCachedDelayValue = false)
        { settings.Delay = delay; settings.DelayType = delayType; return this; }
        public MotionBuilder<TValue, TOptions, TAdapter> WithLoops(int loops, LoopType loopType = LoopType.Restart) { settings.Loops = loops; settings.LoopType = loopType; return this; }
        public MotionBuilder<TValue, TOptions, TAdapter> WithScheduler(IMotionScheduler scheduler) { settings.Scheduler = scheduler; return this; }
        public MotionBuilder<TValue, TOptions, TAdapter> WithOnComplete(Action callback) { settings.OnComplete = callback; return this; }
        public MotionBuilder<TValue, TOptions, TAdapter> WithOptions(TOptions options) { settings.Options = options; return this; }

        public MotionHandle Bind(Action<TValue> action) => Run(action);
        public MotionHandle Bind<TState>(TState state, Action<TValue, TState> action) where TState : class => Run(v => action(v, state));

        /// <summary>
        /// Each Bind builds a new motion from the same shared settings object, so one builder can
        /// be bound more than once in this stub, unlike LitMotion, which throws when a builder that
        /// has already run is bound again.
        /// </summary>
        MotionHandle Run(Action<TValue> action)
        {
            var s = settings;
            var adapter = default(TAdapter);
            var motion = new Motion
            {
                Duration = s.Duration, Delay = s.Delay, Loops = s.Loops == 0 ? 1 : s.Loops, LoopType = s.LoopType, DelayType = s.DelayType,
                Ease = s.Ease, Curve = s.Curve, OnComplete = s.OnComplete,
                Apply = (t, loop) => action?.Invoke(adapter.Evaluate(s.Start, s.End, s.Options, loop + t)),
            };
            // Only the scheduler objects held by MotionScheduler pass this cast; any other
            // IMotionScheduler throws InvalidCastException in this stub, unlike LitMotion, which
            // accepts custom scheduler implementations.
            var scheduler = (PlayerLoopMotionScheduler)(s.Scheduler ?? MotionScheduler.DefaultScheduler);
            motion.Evaluate(0f);
            PlayerLoopHelper.AddAction(scheduler.Timing, () => motion.Step(scheduler.DeltaTime()));
            return new MotionHandle(motion);
        }
    }

    public static class LSequence
    {
        public static MotionSequenceBuilder Create() => new MotionSequenceBuilder();
    }

    // The motions put in a sequence stop running on their own and are moved by the sequence's time.
    public sealed class MotionSequenceBuilder
    {
        readonly System.Collections.Generic.List<(float at, Motion motion)> items = new();
        float duration, lastAt;

        public MotionSequenceBuilder Append(MotionHandle handle) => Insert(duration, handle);
        public MotionSequenceBuilder Join(MotionHandle handle) => Insert(lastAt, handle);
        public MotionSequenceBuilder AppendInterval(float interval) { duration += interval; return this; }

        public MotionSequenceBuilder Insert(float position, MotionHandle handle)
        {
            var m = handle.motion;
            m.Owned = true;
            items.Add((position, m));
            lastAt = position;
            duration = Math.Max(duration, position + (m.Loops < 0 ? m.Delay + m.Duration : m.Full));
            return this;
        }

        public MotionHandle Run()
        {
            var list = items.ToArray();
            float total = duration;
            var sequence = new Motion { Duration = total };
            sequence.Apply = (t, loop) =>
            {
                foreach (var (at, m) in list)
                    if (m.Active) m.Evaluate(Math.Clamp(t * total - at, 0f, m.Loops < 0 ? m.Delay + m.Duration : m.Full));
            };
            sequence.OnComplete = () => { foreach (var (_, m) in list) m.Complete(); };
            sequence.Ended = completed => { if (!completed) foreach (var (_, m) in list) m.Cancel(); };
            var scheduler = (PlayerLoopMotionScheduler)MotionScheduler.DefaultScheduler;
            sequence.Evaluate(0f);
            PlayerLoopHelper.AddAction(scheduler.Timing, () => sequence.Step(scheduler.DeltaTime()));
            return new MotionHandle(sequence);
        }
    }

    public static class LMotion
    {
        static MotionBuilder<T, O, A> Make<T, O, A>(T from, T to, float duration) where A : struct, IMotionAdapter<T, O>
            => new MotionBuilder<T, O, A>(new MotionSettings<T, O> { Start = from, End = to, Duration = duration });

        public static MotionBuilder<float, NoOptions, FloatMotionAdapter> Create(float from, float to, float duration) => Make<float, NoOptions, FloatMotionAdapter>(from, to, duration);
        public static MotionBuilder<int, IntegerOptions, IntMotionAdapter> Create(int from, int to, float duration) => Make<int, IntegerOptions, IntMotionAdapter>(from, to, duration);
        public static MotionBuilder<Vector2, NoOptions, Vector2MotionAdapter> Create(Vector2 from, Vector2 to, float duration) => Make<Vector2, NoOptions, Vector2MotionAdapter>(from, to, duration);
        public static MotionBuilder<Vector3, NoOptions, Vector3MotionAdapter> Create(Vector3 from, Vector3 to, float duration) => Make<Vector3, NoOptions, Vector3MotionAdapter>(from, to, duration);
        public static MotionBuilder<Vector4, NoOptions, Vector4MotionAdapter> Create(Vector4 from, Vector4 to, float duration) => Make<Vector4, NoOptions, Vector4MotionAdapter>(from, to, duration);
        public static MotionBuilder<Color, NoOptions, ColorMotionAdapter> Create(Color from, Color to, float duration) => Make<Color, NoOptions, ColorMotionAdapter>(from, to, duration);
        public static MotionBuilder<Quaternion, NoOptions, QuaternionMotionAdapter> Create(Quaternion from, Quaternion to, float duration) => Make<Quaternion, NoOptions, QuaternionMotionAdapter>(from, to, duration);

        public static class Shake
        {
            public static MotionBuilder<float, ShakeOptions, FloatShakeMotionAdapter> Create(float startValue, float strength, float duration)
                => Make<float, ShakeOptions, FloatShakeMotionAdapter>(startValue, strength, duration).WithOptions(new ShakeOptions { Frequency = 10, DampingRatio = 1f });
            public static MotionBuilder<Vector3, ShakeOptions, Vector3ShakeMotionAdapter> Create(Vector3 startValue, Vector3 strength, float duration)
                => Make<Vector3, ShakeOptions, Vector3ShakeMotionAdapter>(startValue, strength, duration).WithOptions(new ShakeOptions { Frequency = 10, DampingRatio = 1f });
        }
    }

    public static class ShakeMotionBuilderExtensions
    {
        public static MotionBuilder<T, ShakeOptions, A> WithFrequency<T, A>(this MotionBuilder<T, ShakeOptions, A> builder, int frequency) where A : struct, IMotionAdapter<T, ShakeOptions>
        { builder.settings.Options.Frequency = frequency; return builder; }
    }
}

namespace LitMotion.Adapters
{
    public interface IMotionAdapter<TValue, TOptions>
    {
        // progress: the eased position in the loop plus the loop index for incremental loops.
        TValue Evaluate(TValue start, TValue end, TOptions options, float progress);
    }

    public struct FloatMotionAdapter : IMotionAdapter<float, NoOptions> { public float Evaluate(float a, float b, NoOptions o, float t) => a + (b - a) * t; }
    public struct IntMotionAdapter : IMotionAdapter<int, IntegerOptions> { public int Evaluate(int a, int b, IntegerOptions o, float t) => (int)Math.Round(a + (b - a) * (double)t); }
    public struct Vector2MotionAdapter : IMotionAdapter<Vector2, NoOptions> { public Vector2 Evaluate(Vector2 a, Vector2 b, NoOptions o, float t) => a + (b - a) * t; }
    public struct Vector3MotionAdapter : IMotionAdapter<Vector3, NoOptions> { public Vector3 Evaluate(Vector3 a, Vector3 b, NoOptions o, float t) => a + (b - a) * t; }
    public struct Vector4MotionAdapter : IMotionAdapter<Vector4, NoOptions> { public Vector4 Evaluate(Vector4 a, Vector4 b, NoOptions o, float t) => a + (b - a) * t; }
    public struct ColorMotionAdapter : IMotionAdapter<Color, NoOptions> { public Color Evaluate(Color a, Color b, NoOptions o, float t) => a + (b - a) * t; }
    public struct QuaternionMotionAdapter : IMotionAdapter<Quaternion, NoOptions> { public Quaternion Evaluate(Quaternion a, Quaternion b, NoOptions o, float t) => Quaternion.SlerpUnclamped(a, b, t); }

    // A damped oscillation around the start value; the end value is the strength.
    public struct FloatShakeMotionAdapter : IMotionAdapter<float, ShakeOptions>
    {
        public float Evaluate(float a, float strength, ShakeOptions o, float t) => a + strength * Wave(o, t, 0f);
        internal static float Wave(ShakeOptions o, float t, float phase)
            => MathF.Sin((t * Math.Max(1, o.Frequency) + phase) * MathF.PI * 2f) * MathF.Pow(Math.Max(0f, 1f - t), Math.Max(0.01f, o.DampingRatio));
    }

    public struct Vector3ShakeMotionAdapter : IMotionAdapter<Vector3, ShakeOptions>
    {
        public Vector3 Evaluate(Vector3 a, Vector3 s, ShakeOptions o, float t)
            => a + new Vector3(s.x * FloatShakeMotionAdapter.Wave(o, t, 0f), s.y * FloatShakeMotionAdapter.Wave(o, t, 0.33f), s.z * FloatShakeMotionAdapter.Wave(o, t, 0.66f));
    }
}
