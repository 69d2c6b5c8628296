// Stand-in for DOTween's DOTween class and DOVirtual: the running tweens, stepped each frame on the engine's player loop.
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    public interface IDOTweenInit
    {
        IDOTweenInit SetCapacity(int tweenersCapacity, int sequencesCapacity);
    }

    public class DOTween : IDOTweenInit
    {
        static readonly List<Tween> tweens = new List<Tween>();
        static bool hooked;

        /// <summary>
        /// The three settings are ignored in this stub; DOTween's Init applies recycling, safe mode
        /// and log behaviour from them.
        /// </summary>
        public static IDOTweenInit Init(bool? recycleAllByDefault = null, bool? useSafeMode = null, LogBehaviour? logBehaviour = null) { Hook(); return new DOTween(); }
        /// <summary>
        /// No capacity is reserved here and only this is returned; DOTween sets its tweener and
        /// sequence capacities.
        /// </summary>
        public IDOTweenInit SetCapacity(int tweenersCapacity, int sequencesCapacity) => this;

        internal static void Add(Tween tween)
        {
            Hook();
            tweens.Add(tween);
        }

        internal static void Remove(Tween tween) => tweens.Remove(tween);

        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            PlayerLoopHelper.AddAction(PlayerLoopTiming.Update, () => { Step(UpdateType.Normal); return true; });
            PlayerLoopHelper.AddAction(PlayerLoopTiming.LastPreLateUpdate, () => { Step(UpdateType.Late); return true; });
            PlayerLoopHelper.AddAction(PlayerLoopTiming.LastFixedUpdate, () => { Step(UpdateType.Fixed); return true; });
        }

        static void Step(UpdateType type)
        {
            foreach (var tween in tweens.ToArray())
            {
                if (tween.updateType != type || !tween.active) continue;
                if ((tween.target is UnityEngine.Object o && o == null) || (tween.link is not null && tween.link == null))
                {
                    tween.KillInternal();
                    continue;
                }
                float dt = type == UpdateType.Fixed ? Time.fixedDeltaTime : tween.ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                try { tween.Step(dt); }
                catch (Exception e)
                {
                    Debug.LogWarning("DOTween safe mode: a tween's target threw and the tween was killed: " + e.Message);
                    tween.KillInternal();
                }
            }
        }

        public static Sequence Sequence() => new Sequence();

        public static TweenerCore<float, float, Plugins.Options.FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) => new(getter, setter, endValue, duration);
        public static TweenerCore<double, double, Plugins.Options.NoOptions> To(DOGetter<double> getter, DOSetter<double> setter, double endValue, float duration) => new(getter, setter, endValue, duration);
        public static TweenerCore<int, int, Plugins.Options.NoOptions> To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration) => new(getter, setter, endValue, duration);
        public static TweenerCore<Vector2, Vector2, Plugins.Options.VectorOptions> To(DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration) => new(getter, setter, endValue, duration);
        public static TweenerCore<Vector3, Vector3, Plugins.Options.VectorOptions> To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration) => new(getter, setter, endValue, duration);
        public static TweenerCore<Vector4, Vector4, Plugins.Options.VectorOptions> To(DOGetter<Vector4> getter, DOSetter<Vector4> setter, Vector4 endValue, float duration) => new(getter, setter, endValue, duration);
        public static TweenerCore<Color, Color, Plugins.Options.ColorOptions> To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration) => new(getter, setter, endValue, duration);
        public static TweenerCore<Quaternion, Quaternion, Plugins.Options.NoOptions> To(DOGetter<Quaternion> getter, DOSetter<Quaternion> setter, Quaternion endValue, float duration) => new(getter, setter, endValue, duration);

        public static int Kill(object targetOrId, bool complete = false)
        {
            int killed = 0;
            foreach (var tween in tweens.ToArray())
                if (Equals(tween.target, targetOrId) || Equals(tween.id, targetOrId)) { tween.KillInternal(complete); killed++; }
            return killed;
        }

        /// <summary>
        /// withCallbacks is ignored in this stub; in DOTween it makes a completed Sequence fire its
        /// internal callbacks.
        /// </summary>
        public static int Complete(object targetOrId, bool withCallbacks = false)
        {
            int done = 0;
            foreach (var tween in tweens.ToArray())
                if (Equals(tween.target, targetOrId) || Equals(tween.id, targetOrId)) { tween.CompleteInternal(); done++; }
            return done;
        }

        internal static List<Tween> TweensOf(object target)
        {
            var list = new List<Tween>();
            foreach (var tween in tweens) if (Equals(tween.target, target)) list.Add(tween);
            return list;
        }
    }

    public enum LogBehaviour { Default, Verbose, ErrorsOnly }

    public static class DOVirtual
    {
        public static float EasedValue(float from, float to, float lifetimePercentage, Ease easeType) => from + (to - from) * EaseManager.Evaluate(easeType, null, lifetimePercentage, 1.70158f);
        public static float EasedValue(float from, float to, float lifetimePercentage, AnimationCurve easeCurve) => from + (to - from) * easeCurve.Evaluate(lifetimePercentage);
        public static Vector3 EasedValue(Vector3 from, Vector3 to, float lifetimePercentage, Ease easeType) => from + (to - from) * EaseManager.Evaluate(easeType, null, lifetimePercentage, 1.70158f);
    }
}
