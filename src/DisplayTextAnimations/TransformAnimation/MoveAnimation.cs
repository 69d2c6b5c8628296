/*
 * Provides jump and move animations that send text to a random point. The jump variants pick an
 * angle measured from straight up (90°) and tilt it left or right. They turn that angle into a
 * unit vector, scale it by a random radius, then jump by that offset from the current local
 * position with a random height.
 */
using DG.Tweening;
using UnityEngine;

namespace DisplayTextAnimations.TransformAnimation
{
    public class RandomLocalJumpAnimation : TextAnimation
    {
        public float AngleMin { get; init; } = 10f;
        public float AngleMax { get; init; } = 30f;
        public float RadiusMin { get; init; } = 1.5f;
        public float RadiusMax { get; init; } = 2f;
        public float JumpPowerMin { get; init; } = 0.4f;
        public float JumpPowerMax { get; init; } = 0.7f;
        public float JumpDuration { get; init; } = 0.7f;
        public int JumpNum { get; init; } = 1;

        protected override Tween Tween(DisplayText target)
        {
            // Random.Range with int arguments excludes the maximum, so this is an even choice
            // between 0 and 1.
            bool isRight = Random.Range(0,2) == 0;
            // Mirrors the tilt about vertical: a draw of 20 gives 70° (positive x) when right and
            // 110° (negative x) when left.
            var angle = Random.Range(AngleMin, AngleMax) * (isRight ? -1 : 1) + 90;
            
            var randomPos = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
            
            randomPos.Normalize();
            // The default radius range puts the landing point 1.5 to 2 local units away.
            randomPos *= Random.Range(RadiusMin, RadiusMax);
            
            var randomPower = Random.Range(JumpPowerMin, JumpPowerMax);
            
            // SetRelative makes randomPos an offset from the current local position rather than an
            // absolute spot.
            return target.transform.DOLocalJump(randomPos, randomPower, JumpNum, JumpDuration)
                .SetRelative();
        }
    }

    public class LocalJumpAnimation : TextAnimation
    {
        public float AngleMin { get; init; } = 10f;
        public float AngleMax { get; init; } = 30f;
        public float RadiusMin { get; init; } = 1.5f;
        public float RadiusMax { get; init; } = 2f;
        public float JumpPowerMin { get; init; } = 0.4f;
        public float JumpPowerMax { get; init; } = 0.7f;
        public float JumpDuration { get; init; } = 0.7f;
        public int JumpNum { get; init; } = 1;
        public bool IsLeft { get; init; }

        protected override Tween Tween(DisplayText target)
        {
            // The side is fixed rather than random. IsLeft true adds the tilt (90 + 20 = 110°,
            // negative x), and false subtracts it (70°, positive x).
            var angle = Random.Range(AngleMin, AngleMax) * (IsLeft ? 1 : -1) + 90;
            
            var randomPos = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
            
            randomPos.Normalize();
            randomPos *= Random.Range(RadiusMin, RadiusMax);
            
            var randomPower = Random.Range(JumpPowerMin, JumpPowerMax);
            
            return target.transform.DOLocalJump(randomPos, randomPower, JumpNum, JumpDuration)
                .SetRelative();
        }
    }

    public class RandomLocalMoveAnimation : TextAnimation
    {
        public float AngleGap = 10f;
        public float RadiusMin = 1.5f;
        public float RadiusMax = 2f;
        public float Duration = 0.25f;

        protected override Tween Tween(DisplayText target)
        {
            var randomPos = DisplayTextUtility.GetRandomPosition(RadiusMin, RadiusMax, AngleGap);
            // No SetRelative here, so the text moves to the returned position itself rather than
            // by it as an offset.
            return target.transform.DOLocalMove(randomPos, Duration);
        }
    }
}
