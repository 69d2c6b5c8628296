// Stand-in for DOTween's TweenSettingsExtensions and TweenExtensions: the settings chain and control calls on tweens and sequences.
using System.Threading.Tasks;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; t.easeCurve = null; return t; }
        public static T SetEase<T>(this T t, AnimationCurve animCurve) where T : Tween { t.ease = Ease.INTERNAL_Custom; t.easeCurve = animCurve.Evaluate; return t; }
        public static T SetLoops<T>(this T t, int loops) where T : Tween { t.loops = loops == 0 ? 1 : loops; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.loops = loops == 0 ? 1 : loops; t.loopType = loopType; return t; }
        public static T SetDelay<T>(this T t, float delay) where T : Tween { t.delay = delay; return t; }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.ignoreTimeScale = isIndependentUpdate; return t; }
        public static T SetUpdate<T>(this T t, UpdateType updateType, bool isIndependentUpdate = false) where T : Tween { t.updateType = updateType; t.ignoreTimeScale = isIndependentUpdate; return t; }
        public static T SetLink<T>(this T t, GameObject gameObject) where T : Tween { t.link = gameObject; return t; }
        public static T SetAutoKill<T>(this T t, bool autoKillOnCompletion = true) where T : Tween { t.autoKill = autoKillOnCompletion; return t; }
        // Constrained to one axis, the tween moves only that axis and leaves the others as they are.
        public static TweenerCore<Vector3, Vector3, VectorOptions> SetOptions(this TweenerCore<Vector3, Vector3, VectorOptions> t, AxisConstraint axisConstraint, bool snapping = false)
        {
            t.plugOptions.axisConstraint = axisConstraint;
            t.plugOptions.snapping = snapping;
            if (axisConstraint == AxisConstraint.None) return t;
            int axis = axisConstraint == AxisConstraint.X ? 0 : axisConstraint == AxisConstraint.Y ? 1 : 2;
            var getter = t.getter;
            // When axisConstraint is None, snapping is only stored and no shape is set, so values
            // are not rounded; DOTween rounds every axis to whole numbers when snapping is on.
            t.shape = (start, p) =>
            {
                var v = getter();
                float end = t.isRelative ? start[axis] + t.endValue[axis] : t.endValue[axis];
                v[axis] = start[axis] + (end - start[axis]) * p;
                if (snapping) v[axis] = Mathf.Round(v[axis]);
                return v;
            };
            return t;
        }
        public static T SetRelative<T>(this T t, bool isRelative = true) where T : Tween { t.isRelative = isRelative; return t; }
        public static T SetTarget<T>(this T t, object target) where T : Tween { t.target = target; return t; }
        public static T SetId<T>(this T t, object id) where T : Tween { t.id = id; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { t.onKill = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { t.onUpdate = action; return t; }
        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { t.onStart = action; return t; }
        public static T OnPause<T>(this T t, TweenCallback action) where T : Tween { t.onPause = action; return t; }

        public static TweenerCore<T1, T2, TOptions> From<T1, T2, TOptions>(this TweenerCore<T1, T2, TOptions> t, T2 fromValue, bool setImmediately = true, bool isRelative = false) where TOptions : struct
        { t.SetFrom(fromValue, setImmediately, isRelative); return t; }
        public static TweenerCore<T1, T2, TOptions> From<T1, T2, TOptions>(this TweenerCore<T1, T2, TOptions> t) where TOptions : struct
        { t.SwapFrom(); return t; }
        public static TweenerCore<Vector3, Vector3, VectorOptions> From(this TweenerCore<Vector3, Vector3, VectorOptions> t, float fromValue, bool setImmediately = true, bool isRelative = false)
        {
            var from = new Vector3(fromValue, fromValue, fromValue);
            var axis = t.plugOptions.axisConstraint;
            if (axis != AxisConstraint.None)
            {
                from = t.getter();
                from[axis == AxisConstraint.X ? 0 : axis == AxisConstraint.Y ? 1 : 2] = fromValue;
            }
            t.SetFrom(from, setImmediately, isRelative);
            return t;
        }
        public static TweenerCore<Color, Color, ColorOptions> From(this TweenerCore<Color, Color, ColorOptions> t, float fromAlphaValue, bool setImmediately = true, bool isRelative = false)
        { var c = t.getter(); c.a = fromAlphaValue; t.SetFrom(c, setImmediately, isRelative); return t; }

        public static Sequence Append(this Sequence s, Tween t) { s.Add(s.duration, t); return s; }
        public static Sequence Join(this Sequence s, Tween t) { s.Add(s.lastInsert, t); return s; }
        public static Sequence Insert(this Sequence s, float atPosition, Tween t) { s.Add(atPosition, t); return s; }
        public static Sequence Prepend(this Sequence s, Tween t) { s.Prepend(t.FullDuration); s.Add(0f, t); return s; }
        public static Sequence AppendInterval(this Sequence s, float interval) { s.lastInsert = s.duration; s.duration += interval; return s; }
        public static Sequence AppendCallback(this Sequence s, TweenCallback callback) { s.AddCallback(s.duration, callback); return s; }
    }

    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false) => t?.KillInternal(complete);
        public static void Complete(this Tween t) => t?.CompleteInternal();
        /// <summary>
        /// withCallbacks is ignored here, so this completes exactly like Complete(), with a
        /// sequence's inserted callbacks still firing; in DOTween the flag decides whether those
        /// internal sequence callbacks fire.
        /// </summary>
        public static void Complete(this Tween t, bool withCallbacks) => t?.CompleteInternal();
        public static T Play<T>(this T t) where T : Tween { if (t != null) t.playing = true; return t; }
        public static T Pause<T>(this T t) where T : Tween { if (t != null && t.playing) { t.playing = false; t.onPause?.Invoke(); } return t; }
        public static void Restart(this Tween t, bool includeDelay = true, float changeDelayTo = -1f)
        {
            if (t == null || !t.active) return;
            if (changeDelayTo >= 0f) t.delay = changeDelayTo;
            t.RewindInternal();
            if (!includeDelay) t.elapsed = t.delay;
            t.playing = true;
        }
        /// <summary>
        /// includeDelay is ignored here, so the tween always goes back to the start of its delay;
        /// DOTween's Rewind with false places it just after the delay.
        /// </summary>
        public static void Rewind(this Tween t, bool includeDelay = true) { if (t == null || !t.active) return; t.RewindInternal(); t.playing = false; }
        public static bool IsActive(this Tween t) => t != null && t.active;
        public static bool IsPlaying(this Tween t) => t != null && t.active && t.playing && !t.complete;
        public static float Duration(this Tween t, bool includeLoops = true) => t == null ? 0f : includeLoops ? (t.loops < 0 ? float.PositiveInfinity : t.duration * t.loops) : t.duration;
        public static float ElapsedPercentage(this Tween t, bool includeLoops = true)
        {
            if (t == null || t.duration <= 0f) return 1f;
            float p = System.Math.Max(0f, t.elapsed - t.delay);
            return includeLoops && t.loops > 0 ? System.Math.Min(1f, p / (t.duration * t.loops)) : System.Math.Min(1f, (p % t.duration) / t.duration + (t.complete ? 1f : 0f));
        }

        public static CustomYieldInstruction WaitForCompletion(this Tween t) => new WaitUntil(() => t == null || !t.active || t.complete);

        public static Task AsyncWaitForCompletion(this Tween t)
        {
            var source = new TaskCompletionSource<bool>();
            if (t == null || !t.active || t.complete) source.TrySetResult(true);
            else t.ended += _ => source.TrySetResult(true);
            return source.Task;
        }
    }
}
