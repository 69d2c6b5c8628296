// Stand-in for DOTween's UI module (DOTweenModuleUI): shortcuts on RectTransform and the UI components.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTweenModuleUI
    {
        public static TweenerCore<float, float, FloatOptions> DOFade(this CanvasGroup target, float endValue, float duration)
            => DOTween.To(() => target.alpha, x => target.alpha = x, endValue, duration).SetTarget(target);
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Graphic target, Color endValue, float duration)
            => DOTween.To(() => target.color, x => target.color = x, endValue, duration).SetTarget(target);
        public static TweenerCore<Color, Color, ColorOptions> DOFade(this Graphic target, float endValue, float duration)
            => ShortcutExtensions.Alpha(target, () => target.color, x => target.color = x, endValue, duration);

        /// <summary>
        /// snapping is ignored by the anchor moves in this stub; DOTween rounds the values to whole
        /// numbers when it is true.
        /// </summary>
        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
            => DOTween.To(() => target.anchoredPosition, x => target.anchoredPosition = x, endValue, duration).SetTarget(target);
        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false)
            => DOTween.To(() => target.anchoredPosition, x => target.anchoredPosition = x, new Vector2(endValue, 0f), duration).SetTarget(target).Axis(target.anchoredPosition, true, endValue);
        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
            => DOTween.To(() => target.anchoredPosition, x => target.anchoredPosition = x, new Vector2(0f, endValue), duration).SetTarget(target).Axis(target.anchoredPosition, false, endValue);
        /// <summary>
        /// randomness, snapping and randomnessMode are ignored here; DOTween uses them to limit the
        /// shake's random direction changes and to round values.
        /// </summary>
        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, float strength = 100f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
            => ShortcutExtensions.Shake(target, () => target.anchoredPosition, x => target.anchoredPosition = x, duration, new Vector3(strength, strength, 0f), vibrato, fadeOut);
        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, Vector2 strength, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true, ShakeRandomnessMode randomnessMode = ShakeRandomnessMode.Full)
            => ShortcutExtensions.Shake(target, () => target.anchoredPosition, x => target.anchoredPosition = x, duration, strength, vibrato, fadeOut);

        static TweenerCore<Vector2, Vector2, VectorOptions> Axis(this TweenerCore<Vector2, Vector2, VectorOptions> t, Vector2 now, bool x, float end)
        {
            var getter = t.getter;
            t.shape = (start, p) =>
            {
                var v = getter();
                float e = t.isRelative ? (x ? start.x : start.y) + end : end;
                if (x) v.x = start.x + (e - start.x) * p; else v.y = start.y + (e - start.y) * p;
                return v;
            };
            return t;
        }
    }
}
