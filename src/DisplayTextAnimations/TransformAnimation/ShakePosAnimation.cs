/*
 * Shakes the text's position around where it stands for Duration. By default the shake has
 * strength 0.5 on every axis and 20 vibrations, and it fades out toward the end.
 */
using DG.Tweening;

namespace DisplayTextAnimations.TransformAnimation
{
    public class ShakePosAnimation : TextAnimation
    {
        public float Duration = 0.25f;
        public float Strength = 0.5f;
        public int Vibrato = 20;
        public float Randomness;
        public bool Snapping;
        public bool FadeOut = true;

        protected override Tween Tween(DisplayText target)
        {
            return target.transform.DOShakePosition(Duration, Strength, Vibrato, Randomness, Snapping, FadeOut).SetRelative();
        }
    }
}
