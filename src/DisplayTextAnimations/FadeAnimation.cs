/*
 * Fades the DisplayText's Text to EndValue alpha over Duration. From(1) snaps alpha to fully
 * opaque first, whatever it was before.
 */
using DG.Tweening;
using UnityEngine;

namespace DisplayTextAnimations
{
    public class FadeAnimation : TextAnimation
    {
        public float Duration = 0.25f;
        public float EndValue;

        protected override Tween Tween(DisplayText target)
        {
            return target.Text.DOFade(EndValue, Duration).From(1);
        }
    }
}
