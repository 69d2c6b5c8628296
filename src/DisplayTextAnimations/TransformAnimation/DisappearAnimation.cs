/*
 * Fades the text to EndAlpha while scaling it to EndScale over the same Duration, with its own
 * ease on the scale only. Both are wrapped in one nested sequence, so Bind's delay, easing and
 * placement apply to them as a single tween.
 */
using DG.Tweening;
using UnityEngine;

namespace DisplayTextAnimations.TransformAnimation
{
    public class DisappearAnimation : TextAnimation
    {
        public float Duration = 0.25f;
        public float EndAlpha = 0.2f;
        public Vector3 EndScale = Vector3.zero;
        public Ease ScaleEase = Ease.InBack;

        protected override Tween Tween(DisplayText target)
        {
            var sequence = DOTween.Sequence();

            sequence.Append(target.Text.DOFade(EndAlpha, Duration));
            sequence.Join(target.transform.DOScale(EndScale, Duration).SetEase(ScaleEase));

            return sequence;
        }
    }
}
