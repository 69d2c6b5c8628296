/*
 * Animates a text that rises, stretches toward a target scale, then partly fades and shrinks away.
 * OnEnable builds one DisplayTextBuilder with the font size, colour and this class's Animate as
 * its animation delegate. GetBuilder returns that same instance on every call. Animate runs every
 * motion on the unscaled update loop and attaches each one to the target, so the motions play
 * while time scale is zero and stop when the target is destroyed.
 */
using System;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using Object = UnityEngine.Object;
using DelayType = Cysharp.Threading.Tasks.DelayType;

namespace DisplayTextPresets
{
    [CreateAssetMenu(fileName = "UpBounceDisappearTextPreset", menuName = "DisplayTextPresets/UpBounceDisappearTextPreset")]
    public class HealTextPreset : DisplayTextPreset
    {
        [SerializeField] private Color color = Color.white;
        [SerializeField] private Vector3 scale = new(1.4f, 1.4f, 1f);
        [SerializeField] private float disappearDelay = 0.05f;
        [SerializeField] private float displayDuration = 0.25f;
        [SerializeField] private float disappearDuration = 0.15f;
        [SerializeField] private float height = 100;
        /// <summary>
        /// Both curves are passed as the ease of the X and Y scale motions, so each one maps
        /// normalised time to progress from the current scale toward scale.
        /// </summary>
        [SerializeField] private AnimationCurve scaleXCurve = AnimationCurve.Constant(0f, 1f, 1f);
        [SerializeField] private AnimationCurve scaleYCurve = AnimationCurve.Constant(0f, 1f, 1f);

        private DisplayTextBuilder _cachedBuilder;
        private Func<DisplayText, UniTask> _cachedAnimateTask;

        private void OnEnable()
        {
            // The method group becomes a delegate once here, and the cached builder reuses that
            // delegate.
            _cachedAnimateTask = Animate;
            _cachedBuilder = new DisplayTextBuilder(textType)
                .SetFontSize(FontSize)
                .SetColor(color)
                .SetAnimateTask(_cachedAnimateTask);
        }

        public override DisplayTextBuilder GetBuilder() => _cachedBuilder;


        protected override async UniTask Animate(DisplayText target)
        {
            LMotion.Create(target.transform.localPosition.y, target.transform.localPosition.y + height, displayDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToLocalPositionY(target.transform)
                .AddTo(target);
            
            LMotion.Create(target.transform.localScale.x, scale.x, displayDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(scaleXCurve)
                .BindToLocalScaleX(target.transform)
                .AddTo(target);
            LMotion.Create(target.transform.localScale.y, scale.y, displayDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(scaleYCurve)
                .BindToLocalScaleY(target.transform)
                .AddTo(target);

            // With the defaults the wait is 0.25 + 0.05 = 0.3 s of unscaled time, so the disappear
            // phase starts after the rise and scale motions have ended. Destroying the target
            // cancels the wait.
            await UniTask.Delay(TimeSpan.FromSeconds(displayDuration + disappearDelay), DelayType.UnscaledDeltaTime,
                PlayerLoopTiming.Update, target.GetCancellationTokenOnDestroy());

            // Alpha only drops to 0.2 here. The text leaves view because the awaited scale motion
            // below reaches zero, and Animate completes when that motion ends.
            LMotion.Create(target.Text.color.a, 0.2f, disappearDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(target.Text)
                .AddTo(target);
            await LMotion.Create(target.transform.localScale, Vector3.zero, disappearDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(Ease.InBack)
                .BindToLocalScale(target.transform)
                .AddTo(target);
        }
    }
}
