/*
 * Animates a text with a horizontal position shake and a scale shake, then fades and shrinks it
 * away. OnEnable builds the builder and the Animate delegate once, and GetBuilder returns them
 * each time. Motions use unscaled time and are added to the target, so they stop when the target
 * is destroyed.
 */
using System;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using DelayType = Cysharp.Threading.Tasks.DelayType;

namespace DisplayTextPresets
{
    [CreateAssetMenu(fileName = "ShakePosAndScaleDisappearTextPreset", menuName = "DisplayTextPresets/ShakePosAndScaleDisappearTextPreset")]
    public class PlayerDamagedTextPreset : DisplayTextPreset
    {
        [SerializeField] private Color color = Color.white;
        [SerializeField] private float duration = 0.25f;
        /// <summary>
        /// strength is the amplitude of the X position shake. scaleStrength gives the per-axis
        /// amplitude of the scale shake.
        /// </summary>
        [SerializeField] private float strength = 0.5f;
        [SerializeField] private int vibrato = 20;
        [SerializeField] private int scaleVibrato = 20;
        [SerializeField] private float disappearDuration = 0.25f;
        [SerializeField] private Vector3 scaleStrength = new(0.5f, 0.5f, 1f);

        private DisplayTextBuilder _cachedBuilder;
        private Func<DisplayText, UniTask> _cachedAnimateTask;

        private void OnEnable()
        {
            _cachedAnimateTask = Animate;
            _cachedBuilder = new DisplayTextBuilder(textType)
                .SetFontSize(FontSize)
                .SetColor(color)
                .SetAnimateTask(_cachedAnimateTask);
        }

        public override DisplayTextBuilder GetBuilder() => _cachedBuilder;


        protected override async UniTask Animate(DisplayText target)
        {
            // Each shake oscillates around the starting value passed as its first argument and
            // settles back to it. vibrato and scaleVibrato set the oscillation frequency.
            LMotion.Shake.Create(target.transform.localPosition.x, strength, duration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithFrequency(vibrato)
                .BindToLocalPositionX(target.transform)
                .AddTo(target);
            LMotion.Shake.Create(target.transform.localScale, scaleStrength, duration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithFrequency(scaleVibrato)
                .BindToLocalScale(target.transform)
                .AddTo(target);

            // The extra 0.05 s is fixed. With the default duration, the exit starts 0.3 s after
            // the shakes begin, once both have ended.
            await UniTask.Delay(TimeSpan.FromSeconds(duration + 0.05f), DelayType.UnscaledDeltaTime,
                PlayerLoopTiming.Update, target.GetCancellationTokenOnDestroy());

            LMotion.Create(target.Text.color.a, 0f, disappearDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(target.Text)
                .AddTo(target);
            // Only the scale motion is awaited, because the alpha fade has the same length and
            // started in the same frame.
            await LMotion.Create(target.transform.localScale, Vector3.zero, disappearDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(Ease.InBack)
                .BindToLocalScale(target.transform)
                .AddTo(target);
        }
    }
}
