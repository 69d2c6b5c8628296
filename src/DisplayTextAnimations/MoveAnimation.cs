/*
 * Defines the TextAnimation base and a family of subclasses, each building one DOTween tween on a
 * DisplayText's transform. The base Bind calls the subclass's Tween, adds Delay, passes the tween
 * through EasingLinker and then AnimationLinker, which places it into the caller's Sequence.
 * Subclasses differ only in which transform property they drive, and in whether SetRelative turns
 * EndValue into an offset from the current value rather than an absolute target.
 */
using DG.Tweening;
using LitMotion;
using LitMotion.Extensions;
using Ease = DG.Tweening.Ease;
using UnityEngine;

namespace DisplayTextAnimations
{
    public class MoveAnimation : TextAnimation
    {
        public float Duration { get; init; } = 0.25f;
        public Vector3 EndValue { get; init; } = Vector3.zero;

        protected override Tween Tween(DisplayText target)
        {
        // Absolute world-space target with no SetRelative, so the default EndValue of zero moves
        // the text to the world origin.
        return target.transform.DOMove(EndValue, Duration);
        }
    }

    public class LocalMoveAnimation : TextAnimation
    {
        public float Duration { get; init; } = 0.25f;
        public Vector3 EndValue { get; init; } = Vector3.zero;

        protected override Tween Tween(DisplayText target)
        {
            // SetRelative makes EndValue an offset added to the current local position, so the
            // default of zero leaves the text where it is.
            return target.transform.DOLocalMove(EndValue, Duration).SetRelative();
        }
    }

    public class LocalRotationAnimation : TextAnimation
    {
        public float Duration { get; init; } = 0.25f;
        public Vector3 EndValue { get; init; } = Vector3.zero;
        public RotateMode RotateMode { get; init; } = RotateMode.LocalAxisAdd;

        protected override Tween Tween(DisplayText target)
        {
            // LocalAxisAdd together with SetRelative adds EndValue degrees to the current local
            // rotation instead of setting an absolute angle.
            return target.transform.DOLocalRotate(EndValue, Duration, RotateMode).SetRelative();
        }
    }

    public class MoveYAnimation : TextAnimation
    {
        public float Duration { get; init; } = 0.25f;
        public float EndValue { get; init; }

        protected override Tween Tween(DisplayText target)
        {
            // Sets an absolute world y, unlike LocalMoveYAnimation, which offsets the local y.
            return target.transform.DOMoveY(EndValue, Duration);
        }
    }

    public class LocalMoveYAnimation : TextAnimation
    {
        public float Duration { get; init; } = 0.25f;
        public float EndValue { get; init; }

        protected override Tween Tween(DisplayText target)
        {
            return target.transform.DOLocalMoveY(EndValue, Duration).SetRelative();
        }
    }

    public class MoveXAnimation : TextAnimation
    {
        public float Duration { get; init; } = 0.25f;
        public float EndValue { get; init; }

        protected override Tween Tween(DisplayText target)
        {
            return target.transform.DOMoveX(EndValue, Duration);
        }
    }

    public class LocalMoveXAnimation : TextAnimation
    {
        public float Duration { get; init; } = 0.25f;
        public float StartValue { get; init; }
        public float EndValue { get; init; }

        protected override Tween Tween(DisplayText target)
        {
            // Differs from LocalMoveXWithoutFromAnimation only by From(StartValue), which makes
            // the tween begin at StartValue instead of the text's current local x.
            return target.transform.DOLocalMoveX(EndValue, Duration).SetRelative().From(StartValue);
        }
    }
    public class LocalMoveXWithoutFromAnimation : TextAnimation
    {
        public float Duration { get; init; } = 0.25f;
        public float EndValue { get; init; }

        protected override Tween Tween(DisplayText target)
        {
            // Starts at the current local x and moves by EndValue.
            return target.transform.DOLocalMoveX(EndValue, Duration).SetRelative();
        }
    }

    public class ScaleAnimation : TextAnimation
    {
        public float Duration = 0.25f;
        public Vector3 EndValue = Vector3.one * 1.2f;
        public Vector3 StartValue = Vector3.one;

        protected override Tween Tween(DisplayText target)
        {
            // By default the scale grows from 1 to 1.2 on every axis over 0.25 s; From snaps the
            // scale to StartValue before the tween plays.
            return target.transform.DOScale(EndValue, Duration).From(StartValue);
        }
    }

    public class ScaleXAnimation : TextAnimation
    {
        public float Duration = 0.25f;
        public float EndValue = 1.2f;
        public float StartValue = 1;

        protected override Tween Tween(DisplayText target)
        {
            // Drives only the x scale; y and z keep their current values.
            return target.transform.DOScaleX(EndValue, Duration).From(StartValue);
        }
    }

    public class ScaleYAnimation : TextAnimation
    {
        public float Duration = 0.25f;
        public float EndValue = 1.2f;
        public float StartValue = 1;

        protected override Tween Tween(DisplayText target)
        {
            return target.transform.DOScaleY(EndValue, Duration).From(StartValue);
        }
    }


    public class ShakeScaleAnimation : TextAnimation
    {
        public float Duration = 0.25f;
        public Vector3 Strength = new Vector3(0.5f, 0.5f, 0.5f);
        public int Vibrato = 20;
        public float Randomness;
        public bool FadeOut = true;

        protected override Tween Tween(DisplayText target)
        {
            // Shakes the scale around its current value for Duration. Vibrato sets how often it
            // shakes, Randomness defaults to zero, and FadeOut dampens the shake toward the end.
            return target.transform.DOShakeScale(Duration, Strength, Vibrato, Randomness, FadeOut);
        }
    }

    /// <summary>
    /// Init-only properties can be set only in an object initializer, so each instance is
    /// configured once, when it is constructed.
    /// </summary>
    public abstract class TextAnimation : TextAnimationObject
    {
        public float Delay { get; init; }

        /// <summary>
        /// With these defaults an unconfigured animation eases linearly and runs alongside the most
        /// recently appended tween.
        /// </summary>
        public EasingLinker EasingLinker { get; init; } = new EnumEasingLinker(Ease.Linear);
        public AnimationLinker AnimationLinker { get; init; } = new JoinAnimationLinker();

        protected abstract Tween Tween(DisplayText target);

        public override void Bind(Sequence sequence, DisplayText target)
        {
            // Order matters here: the delay goes on the raw tween, easing is applied next, and
            // only then is the tween placed into the sequence. Tween is called on every Bind, so
            // random subclasses draw new values each time.
            AnimationLinker.Link(sequence, EasingLinker.Link(Tween(target).SetDelay(Delay)));
        }
    }
}
