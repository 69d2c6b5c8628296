/*
 * Defines the binding contract and the two strategy families that TextAnimation.Bind uses: an
 * AnimationLinker decides where a tween goes in a DOTween Sequence, and an EasingLinker decides
 * how it eases.
 */
using DG.Tweening;

namespace DisplayTextAnimations
{
    public abstract class TextAnimationObject
    {
        /// <summary>
        /// Implementations add tweens that animate target into the given sequence.
        /// </summary>
        public abstract void Bind(Sequence sequence, DisplayText target);
    }


    public abstract class AnimationLinker
    {
        public abstract void Link(Sequence sequence, Tween tween);
    }

    public class JoinAnimationLinker : AnimationLinker
    {
        public override void Link(Sequence sequence, Tween tween)
        {
            // Join starts the tween at the same time as the most recently appended tween, so the
            // two run in parallel.
            sequence.Join(tween);
        }
    }

    public class InsertAnimationLinker : AnimationLinker
    {
        public InsertAnimationLinker(float atPosition)
        {
            _atPosition = atPosition;
        }

        private readonly float _atPosition;

        public override void Link(Sequence sequence, Tween tween)
        {
            // Inserts at an absolute time from the start of the sequence, whatever else it holds;
            // for example, 0.1 starts the tween 0.1 s in.
            sequence.Insert(_atPosition, tween);
        }
    }

    public class AppendAnimationLinker : AnimationLinker
    {
        public override void Link(Sequence sequence, Tween tween)
        {
            sequence.Append(tween);
        }
    }

    public class PrependAnimationLinker : AnimationLinker
    {
        public override void Link(Sequence sequence, Tween tween)
        {
            // Puts the tween before everything already in the sequence, which pushes the existing
            // tweens later by its duration.
            sequence.Prepend(tween);
        }
    }

    public abstract class EasingLinker
    {
        public abstract Tween Link(Tween tween);
    }

    public class EnumEasingLinker : EasingLinker
    {
        /// <summary>
        /// Leaves Ease at the enum's default value unless it is set through the init property.
        /// </summary>
        public EnumEasingLinker()
        {
        }

        public EnumEasingLinker(Ease ease)
        {
            Ease = ease;
        }
        public Ease Ease { get; init; }

        public override Tween Link(Tween tween)
        {
            return tween.SetEase(Ease);
        }
    }

    public class CurveEasingLinker : EasingLinker
    {
        public CurveEasingLinker(UnityEngine.AnimationCurve curve)
        {
            Curve = curve;
        }
        public CurveEasingLinker()
        {
        }

        public UnityEngine.AnimationCurve Curve { get; init; }

        public override Tween Link(Tween tween)
        {
            // The curve maps normalized time to eased progress. After the parameterless
            // constructor, Curve stays unset unless an initializer supplies it.
            return tween.SetEase(Curve);
        }
    }
}
