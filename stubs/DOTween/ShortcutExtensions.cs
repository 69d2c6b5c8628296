// Stand-in for DOTween's shortcut extensions on Transform, TMP_Text, Material and Component (move, scale, rotate, jump, shake, punch, fade, kill).
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        static TweenerCore<Vector3, Vector3, VectorOptions> V3(object target, DOGetter<Vector3> get, DOSetter<Vector3> set, Vector3 end, float duration)
            => DOTween.To(get, set, end, duration).SetTarget(target);

        static TweenerCore<Vector3, Vector3, VectorOptions> Shaped(object target, DOGetter<Vector3> get, DOSetter<Vector3> set, float duration, Func<Vector3, float, Vector3> shape)
        {
            var t = DOTween.To(get, set, Vector3.zero, duration).SetTarget(target).SetEase(Ease.Linear);
            t.shape = shape;
            return t;
        }

        // Random offsets, vibrato per second, fading out to none at the end, back to the start value.
        internal static TweenerCore<Vector3, Vector3, VectorOptions> Shake(object target, DOGetter<Vector3> get, DOSetter<Vector3> set, float duration, Vector3 strength, int vibrato, bool fadeOut)
        {
            int n = Math.Max(2, (int)(vibrato * duration));
            var points = new Vector3[n + 1];
            for (int i = 1; i < n; i++)
            {
                var r = UnityEngine.Random.insideUnitSphere;
                points[i] = new Vector3(r.x * strength.x, r.y * strength.y, r.z * strength.z) * (fadeOut ? 1f - (float)i / n : 1f);
            }
            return Shaped(target, get, set, duration, (start, p) =>
            {
                float x = Math.Clamp(p, 0f, 1f) * n;
                int i = Math.Min((int)x, n - 1);
                return start + Vector3.Lerp(points[i], points[i + 1], x - i);
            });
        }

        static TweenerCore<Vector3, Vector3, VectorOptions> Punch(object target, DOGetter<Vector3> get, DOSetter<Vector3> set, Vector3 punch, float duration, int vibrato, float elasticity)
            => Shaped(target, get, set, duration, (start, p) => start + punch * (MathF.Sin(p * Math.Max(1, vibrato) * MathF.PI * (0.5f + 0.5f * Math.Clamp(elasticity, 0f, 1f))) * (1f - p)));

        static Sequence Jump(Transform target, DOGetter<Vector3> get, DOSetter<Vector3> set, Vector3 end, float jumpPower, int numJumps, float duration)
        {
            numJumps = Math.Max(1, numJumps);
            var move = Shaped(target, get, set, duration, (start, p) =>
            {
                float f = p * numJumps % 1f;
                if (p >= 1f) f = 0f;
                return Vector3.LerpUnclamped(start, end, p) + Vector3.up * (jumpPower * 4f * f * (1f - f));
            });
            return DOTween.Sequence().SetTarget(target).Append(move);
        }

        static TweenerCore<Vector3, Vector3, VectorOptions> Rotate(Transform target, DOGetter<Vector3> get, DOSetter<Vector3> set, Vector3 end, float duration, RotateMode mode)
        {
            TweenerCore<Vector3, Vector3, VectorOptions> t = null;
            return t = Shaped(target, get, set, duration, (start, p) =>
            {
                var delta = t.isRelative ? end : mode switch
                {
                    RotateMode.Fast => new Vector3(Mathf.DeltaAngle(start.x, end.x), Mathf.DeltaAngle(start.y, end.y), Mathf.DeltaAngle(start.z, end.z)),
                    RotateMode.FastBeyond360 => end - start,
                    _ => end,
                };
                return start + delta * p;
            });
        }

        /// <summary>
        /// snapping is ignored by every move and jump shortcut in this stub; DOTween rounds the
        /// values to whole numbers when it is true.
        /// </summary>
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => V3(target, () => target.position, x => target.position = x, endValue, duration);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMoveX(this Transform target, float endValue, float duration, bool snapping = false)
            => V3(target, () => target.position, x => target.position = x, Vector3.zero, duration).Axis(target.position, 0, endValue);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => V3(target, () => target.position, x => target.position = x, Vector3.zero, duration).Axis(target.position, 1, endValue);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
            => V3(target, () => target.localPosition, x => target.localPosition = x, endValue, duration);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
            => V3(target, () => target.localPosition, x => target.localPosition = x, Vector3.zero, duration).Axis(target.localPosition, 0, endValue);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
            => V3(target, () => target.localPosition, x => target.localPosition = x, Vector3.zero, duration).Axis(target.localPosition, 1, endValue);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration)
            => V3(target, () => target.localScale, x => target.localScale = x, endValue, duration);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, float endValue, float duration)
            => V3(target, () => target.localScale, x => target.localScale = x, new Vector3(endValue, endValue, endValue), duration);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this TMPro.TMP_Text target, float endValue, float duration)
            => V3(target, () => target.transform.localScale, x => target.transform.localScale = x, new Vector3(endValue, endValue, endValue), duration);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScaleX(this Transform target, float endValue, float duration)
            => V3(target, () => target.localScale, x => target.localScale = x, Vector3.zero, duration).Axis(target.localScale, 0, endValue);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScaleY(this Transform target, float endValue, float duration)
            => V3(target, () => target.localScale, x => target.localScale = x, Vector3.zero, duration).Axis(target.localScale, 1, endValue);

        /// <summary>
        /// Both axis-add modes here add endValue to the local Euler angles; DOTween's WorldAxisAdd
        /// rotates about the world axes instead.
        /// </summary>
        public static TweenerCore<Vector3, Vector3, VectorOptions> DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
            => mode == RotateMode.LocalAxisAdd || mode == RotateMode.WorldAxisAdd
                ? Rotate(target, () => target.localEulerAngles, x => target.localEulerAngles = x, endValue, duration, mode)
                : Rotate(target, () => target.eulerAngles, x => target.eulerAngles = x, endValue, duration, mode);
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
            => Rotate(target, () => target.localEulerAngles, x => target.localEulerAngles = x, endValue, duration, mode);
        public static TweenerCore<Quaternion, Quaternion, NoOptions> DORotateQuaternion(this Transform target, Quaternion endValue, float duration)
            => DOTween.To(() => target.rotation, x => target.rotation = x, endValue, duration).SetTarget(target);
        public static TweenerCore<Quaternion, Quaternion, NoOptions> DOLocalRotateQuaternion(this Transform target, Quaternion endValue, float duration)
            => DOTween.To(() => target.localRotation, x => target.localRotation = x, endValue, duration).SetTarget(target);

        public static Sequence DOJump(this Transform target, Vector3 endValue, float jumpPower, int numJumps, float duration, bool snapping = false)
            => Jump(target, () => target.position, x => target.position = x, endValue, jumpPower, numJumps, duration);
        public static Sequence DOLocalJump(this Transform target, Vector3 endValue, float jumpPower, int numJumps, float duration, bool snapping = false)
            => Jump(target, () => target.localPosition, x => target.localPosition = x, endValue, jumpPower, numJumps, duration);

        /// <summary>
        /// randomness, snapping and randomnessMode are ignored by the shake shortcuts in this stub;
        /// each offset is a random point in a unit sphere scaled by strength, while DOTween limits
        /// each direction change by randomness.
        /// </summary>
        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
            => Shake(target, () => target.localPosition, x => target.localPosition = x, duration, new Vector3(strength, strength, 0f), vibrato, fadeOut);
        public static Tweener DOShakePosition(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
            => Shake(target, () => target.localPosition, x => target.localPosition = x, duration, strength, vibrato, fadeOut);
        /// <summary>
        /// For a float strength this stub shakes only the Z angle; DOTween's float overload shakes
        /// all three axes.
        /// </summary>
        public static Tweener DOShakeRotation(this Transform target, float duration, float strength = 90f, int vibrato = 10, float randomness = 90f, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
            => Shake(target, () => target.localEulerAngles, x => target.localEulerAngles = x, duration, new Vector3(0f, 0f, strength), vibrato, fadeOut);
        public static Tweener DOShakeRotation(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
            => Shake(target, () => target.localEulerAngles, x => target.localEulerAngles = x, duration, strength, vibrato, fadeOut);
        public static Tweener DOShakeScale(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
            => Shake(target, () => target.localScale, x => target.localScale = x, duration, new Vector3(strength, strength, strength), vibrato, fadeOut);
        public static Tweener DOShakeScale(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
            => Shake(target, () => target.localScale, x => target.localScale = x, duration, strength, vibrato, fadeOut);
        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
            => Punch(target, () => target.localScale, x => target.localScale = x, punch, duration, vibrato, elasticity);

        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Material target, Color endValue, float duration)
            => DOTween.To(() => target.color, x => target.color = x, endValue, duration).SetTarget(target);
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Material target, Color endValue, string property, float duration)
            => DOTween.To(() => target.GetColor(property), x => target.SetColor(property, x), endValue, duration).SetTarget(target);
        public static TweenerCore<Color, Color, ColorOptions> DOFade(this Material target, float endValue, float duration)
            => Alpha(target, () => target.color, x => target.color = x, endValue, duration);
        public static TweenerCore<float, float, FloatOptions> DOFloat(this Material target, float endValue, string property, float duration)
            => DOTween.To(() => target.GetFloat(property), x => target.SetFloat(property, x), endValue, duration).SetTarget(target);
        public static TweenerCore<float, float, FloatOptions> DOFloat(this Material target, float endValue, int propertyID, float duration)
            => DOTween.To(() => target.GetFloat(propertyID), x => target.SetFloat(propertyID, x), endValue, duration).SetTarget(target);
        public static int DOKill(this Material target, bool complete = false) => DOTween.Kill(target, complete);

        // The alpha moves to the end value; the colour channels keep their values.
        internal static TweenerCore<Color, Color, ColorOptions> Alpha(object target, DOGetter<Color> get, DOSetter<Color> set, float endValue, float duration)
        {
            var t = DOTween.To(get, set, new Color(0f, 0f, 0f, endValue), duration).SetTarget(target);
            t.shape = (start, p) =>
            {
                var c = get();
                c.a = start.a + ((t.isRelative ? start.a + endValue : endValue) - start.a) * p;
                return c;
            };
            return t;
        }

        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);
        /// <summary>
        /// withCallbacks is ignored in this stub; DOTween uses it to fire a Sequence's internal
        /// callbacks on completion.
        /// </summary>
        public static int DOComplete(this Component target, bool withCallbacks = false) => DOTween.Complete(target, withCallbacks);
        public static int DORestart(this Component target, bool includeDelay = true)
        {
            var list = DOTween.TweensOf(target);
            foreach (var t in list) t.Restart(includeDelay);
            return list.Count;
        }
        public static int DOPlay(this Component target)
        {
            var list = DOTween.TweensOf(target);
            foreach (var t in list) t.Play();
            return list.Count;
        }

        // One axis moves to the end value; the others keep their values at the tween's start.
        static TweenerCore<Vector3, Vector3, VectorOptions> Axis(this TweenerCore<Vector3, Vector3, VectorOptions> t, Vector3 now, int axis, float end)
        {
            var getter = t.getter;
            t.plugOptions.axisConstraint = axis == 0 ? AxisConstraint.X : axis == 1 ? AxisConstraint.Y : AxisConstraint.Z;
            t.shape = (start, p) =>
            {
                var v = getter();
                v[axis] = start[axis] + ((t.isRelative ? start[axis] + end : end) - start[axis]) * p;
                return v;
            };
            return t;
        }
    }
}
