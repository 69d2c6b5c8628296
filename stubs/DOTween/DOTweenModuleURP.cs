// Stand-in for DOTween shortcuts on the render pipeline's Light2D and Volume parameters.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace DG.Tweening
{
    public static class DOTweenModuleURP
    {
        public static TweenerCore<float, float, FloatOptions> DOIntensity(this Light2D target, float endValue, float duration)
            => DOTween.To(() => target.intensity, x => target.intensity = x, endValue, duration).SetTarget(target);
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this Light2D target, Color endValue, float duration)
            => DOTween.To(() => target.color, x => target.color = x, endValue, duration).SetTarget(target);
        public static TweenerCore<float, float, FloatOptions> DOFloat(this VolumeParameter<float> target, float endValue, float duration)
            => DOTween.To(() => target.value, x => target.value = x, endValue, duration).SetTarget(target);
        public static TweenerCore<Color, Color, ColorOptions> DOColor(this VolumeParameter<Color> target, Color endValue, float duration)
            => DOTween.To(() => target.value, x => target.value = x, endValue, duration).SetTarget(target);
    }
}
