// Stand-in for DOTween's Tween, Tweener, TweenerCore and Sequence: timelines advanced on the frame loop by the engine's Time.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public enum LoopType { Restart, Yoyo, Incremental }
    public enum UpdateType { Normal, Late, Fixed, Manual }
    public enum RotateMode { Fast, FastBeyond360, WorldAxisAdd, LocalAxisAdd }
    public enum ShakeRandomnessMode { Full, Harmonic }
    public enum AxisConstraint { None = 0, X = 2, Y = 4, Z = 8, W = 16 }

    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);

    public abstract class Tween
    {
        public object target;
        public object id;
        public TweenCallback onComplete, onKill, onUpdate, onStart, onPause;

        internal float duration, delay, elapsed;
        internal int loops = 1;
        internal LoopType loopType;
        internal Ease ease = Ease.OutQuad;
        internal Func<float, float> easeCurve;
        internal bool autoKill = true, isRelative, playing = true, active = true, started, complete;
        internal UpdateType updateType;
        internal bool ignoreTimeScale;
        internal Sequence parent;
        internal GameObject link;
        internal Action<bool> ended;

        protected Tween() { DOTween.Add(this); }

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : delay + duration * loops;

        protected virtual void Startup() { }
        internal abstract void Apply(float position, int loop);

        // Moves the tween to a position on its whole timeline (delay and loops included), firing callbacks.
        internal void Goto(float position)
        {
            if (position < delay && !started) { elapsed = position; return; }
            elapsed = position;
            if (!started)
            {
                started = true;
                Startup();
                onStart?.Invoke();
            }
            float p = Math.Max(0f, position - delay);
            int loop;
            float inLoop;
            if (duration <= 0f) { loop = loops < 0 ? 0 : loops - 1; inLoop = 1f; }
            else
            {
                loop = (int)(p / duration);
                inLoop = (p - loop * duration) / duration;
                if (loops >= 0 && loop >= loops) { loop = loops - 1; inLoop = 1f; }
            }
            float t = loopType == LoopType.Yoyo && loop % 2 == 1 ? 1f - inLoop : inLoop;
            // The overshoot or amplitude passed to the ease is always 1.70158, DOTween's default,
            // while DOTween lets each tween set its own value through SetEase.
            Apply(EaseManager.Evaluate(ease, easeCurve, t, 1.70158f), loopType == LoopType.Incremental ? loop : 0);
            onUpdate?.Invoke();
            if (loops >= 0 && position >= FullDuration && !complete)
            {
                complete = true;
                onComplete?.Invoke();
                ended?.Invoke(true);
                if (autoKill && parent == null) KillInternal();
            }
        }

        internal void Step(float dt)
        {
            if (!active || !playing || complete || parent != null) return;
            Goto(elapsed + dt);
        }

        internal void RewindInternal()
        {
            complete = false;
            if (this is Sequence sequence) sequence.ResetLoop();
            else if (started) Goto(0f);
            elapsed = 0f;
        }

        internal void CompleteInternal()
        {
            if (active && !complete) Goto(loops < 0 ? delay + duration : FullDuration);
        }

        internal void KillInternal(bool complete = false)
        {
            if (!active) return;
            if (complete && !this.complete) Goto(loops < 0 ? delay + duration : FullDuration);
            if (!active) return;
            active = false;
            playing = false;
            DOTween.Remove(this);
            (this as Sequence)?.KillChildren();
            onKill?.Invoke();
            ended?.Invoke(false);
        }
    }

    public abstract class Tweener : Tween
    {
        public abstract Tweener ChangeEndValue(object newEndValue, float newDuration = -1f, bool snapStartValue = false);
        public Tweener ChangeEndValue(object newEndValue, bool snapStartValue) => ChangeEndValue(newEndValue, -1f, snapStartValue);
    }

    public sealed class Sequence : Tween
    {
        readonly List<(float at, Tween tween)> items = new List<(float, Tween)>();
        readonly List<(float at, TweenCallback callback)> callbacks = new List<(float, TweenCallback)>();
        float lastPosition = -1f;
        internal float lastInsert;

        internal Sequence() { ease = Ease.Linear; }

        internal void Add(float at, Tween tween)
        {
            if (tween == null) return;
            tween.parent = this;
            DOTween.Remove(tween);
            items.Add((at, tween));
            lastInsert = at;
            duration = Math.Max(duration, at + (tween.loops < 0 ? tween.delay + tween.duration : tween.FullDuration));
        }

        internal void AddCallback(float at, TweenCallback callback)
        {
            callbacks.Add((at, callback));
            duration = Math.Max(duration, at);
        }

        internal void Prepend(float time)
        {
            for (int i = 0; i < items.Count; i++) items[i] = (items[i].at + time, items[i].tween);
            for (int i = 0; i < callbacks.Count; i++) callbacks[i] = (callbacks[i].at + time, callbacks[i].callback);
            duration += time;
        }

        internal override void Apply(float position, int loop)
        {
            float time = position * duration;
            if (time < lastPosition && loopType != LoopType.Yoyo)
            {
                Forward(duration);
                ResetLoop();
            }
            if (time >= lastPosition) Forward(time);
            else
                for (int i = items.Count - 1; i >= 0; i--)
                    if (items[i].tween.started) Place(items[i].tween, time - items[i].at);
            lastPosition = time;
        }

        void Forward(float time)
        {
            foreach (var (at, tween) in items)
                if (time >= at || tween.started) Place(tween, time - at);
            foreach (var (at, callback) in callbacks)
                if (at <= time && at > lastPosition) callback?.Invoke();
            lastPosition = time;
        }

        static void Place(Tween tween, float local)
        {
            float end = tween.loops < 0 ? tween.delay + tween.duration : tween.FullDuration;
            if (!tween.active) return;
            local = Math.Clamp(local, 0f, end);
            if (local < end) tween.complete = false;
            if (local == tween.elapsed && tween.started) return;
            tween.Goto(local);
        }

        internal void ResetLoop()
        {
            lastPosition = -1f;
            for (int i = items.Count - 1; i >= 0; i--) items[i].tween.RewindInternal();
        }

        internal void KillChildren()
        {
            foreach (var (_, tween) in items) { tween.parent = null; tween.KillInternal(); }
        }
    }

    // Interpolation of the value types tweens move.
    internal static class Plug<T>
    {
        public static Func<T, T, float, T> Lerp;
        public static Func<T, T, T> Add;

        static Plug()
        {
            Set<float>((a, b, t) => a + (b - a) * t, (a, b) => a + b);
            Set<double>((a, b, t) => a + (b - a) * t, (a, b) => a + b);
            Set<int>((a, b, t) => (int)Math.Round(a + (b - a) * (double)t), (a, b) => a + b);
            Set<long>((a, b, t) => (long)Math.Round(a + (b - a) * (double)t), (a, b) => a + b);
            Set<Vector2>((a, b, t) => a + (b - a) * t, (a, b) => a + b);
            Set<Vector3>((a, b, t) => a + (b - a) * t, (a, b) => a + b);
            Set<Vector4>((a, b, t) => a + (b - a) * t, (a, b) => a + b);
            Set<Color>((a, b, t) => a + (b - a) * t, (a, b) => a + b);
            Set<Quaternion>((a, b, t) => Quaternion.SlerpUnclamped(a, b, t), (a, b) => a * b);
        }

        static void Set<U>(Func<U, U, float, U> lerp, Func<U, U, U> add)
        {
            if (typeof(U) != typeof(T)) return;
            Lerp = (Func<T, T, float, T>)(object)lerp;
            Add = (Func<T, T, T>)(object)add;
        }

        public static T Convert(object value) => value is T t ? t : (T)System.Convert.ChangeType(value, typeof(T));
    }
}

namespace DG.Tweening.Core
{
    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
    {
        public T2 startValue, endValue, changeValue;
        public TPlugOptions plugOptions;
        public DOGetter<T1> getter;
        public DOSetter<T1> setter;
        internal bool hasStart;
        internal Func<T2, float, T2> shape;

        internal TweenerCore(DOGetter<T1> getter, DOSetter<T1> setter, T2 endValue, float duration)
        {
            this.getter = getter;
            this.setter = setter;
            this.endValue = endValue;
            this.duration = duration;
        }

        protected override void Startup()
        {
            if (!hasStart) startValue = (T2)(object)getter();
            if (isRelative && shape == null) endValue = Plug<T2>.Add(startValue, endValue);
            hasStart = true;
        }

        internal override void Apply(float t, int loop)
        {
            T2 value = shape != null ? shape(startValue, t) : Plug<T2>.Lerp(startValue, endValue, loop + t);
            setter((T1)(object)value);
        }

        internal void SetFrom(T2 from, bool setImmediately, bool relative)
        {
            if (relative) from = Plug<T2>.Add((T2)(object)getter(), from);
            startValue = from;
            hasStart = true;
            if (setImmediately) setter((T1)(object)from);
        }

        internal void SwapFrom()
        {
            var current = (T2)(object)getter();
            startValue = isRelative ? Plug<T2>.Add(current, endValue) : endValue;
            endValue = current;
            isRelative = false;
            hasStart = true;
            setter((T1)(object)startValue);
        }

        public override Tweener ChangeEndValue(object newEndValue, float newDuration = -1f, bool snapStartValue = false)
        {
            endValue = Plug<T2>.Convert(newEndValue);
            if (newDuration > 0f) duration = newDuration;
            if (snapStartValue || !hasStart) { startValue = (T2)(object)getter(); hasStart = true; }
            Restart();
            return this;
        }

        void Restart()
        {
            bool had = started;
            complete = false;
            elapsed = 0f;
            if (had) { started = true; Goto(0f); }
            active = true;
        }
    }

    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T pNewValue);

    public interface ITweenPlugin { }
}

namespace DG.Tweening.Plugins.Options
{
    public struct FloatOptions { public bool snapping; }
    public struct VectorOptions { public AxisConstraint axisConstraint; public bool snapping; }
    public struct ColorOptions { public bool alphaOnly; }
    public struct QuaternionOptions { public RotateMode rotateMode; }
    public struct NoOptions { }
}

namespace DG.Tweening.Plugins.Core.PathCore { internal static class ImportedOnly { } }
