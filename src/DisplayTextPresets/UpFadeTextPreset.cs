/*
 * Defines a preset asset whose text floats upward while fading out. OnEnable builds one cached
 * builder with the color and Animate delegate, and GetBuilder returns that same instance. Animate
 * runs a rise and an eased fade at the same time on the unscaled scheduler, then waits and awaits
 * a final alpha motion.
 */
using System;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;

namespace DisplayTextPresets {
    [CreateAssetMenu(fileName = "UpFadeTextPreset", menuName = "DisplayTextPresets/UpFadeTextPreset")]
    public class UpFadeTextPreset : DisplayTextPreset {
        [SerializeField] private Color color = Color.white;
        [SerializeField] private float duration = 0.5f;
        [SerializeField] private float height = 100f;
        /// <summary>
        /// Easing for the first fade. InQuad keeps the text mostly visible early on and drops alpha
        /// faster near the end.
        /// </summary>
        [SerializeField] private Ease fadeEase = Ease.InQuad;

        // Cached builder to avoid repeated allocations
        private DisplayTextBuilder _cachedBuilder;
        private Func<DisplayText, UniTask> _cachedAnimateTask;

        private void OnEnable() {
            // Cache the animate task delegate to avoid repeated method group conversions
            _cachedAnimateTask = Animate;

            _cachedBuilder = new DisplayTextBuilder(textType)
                .SetFontSize(FontSize)
                .SetColor(color)
                .SetAnimateTask(_cachedAnimateTask);
        }

        public override DisplayTextBuilder GetBuilder() {
            return _cachedBuilder;
        }

        protected override async UniTask Animate(DisplayText target) {
            LMotion.Create(
                    target.transform.localPosition.y,
                    target.transform.localPosition.y + height,
                    duration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToLocalPositionY(target.transform)
                .AddTo(target);

            LMotion.Create(target.Text.color.a, 0, duration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(fadeEase)
                .BindToColorA(target.Text)
                .AddTo(target);

            // Waits the same duration as both motions, ignoring time scale, and is cancelled
            // through the target's destroy token.
            await UniTask.Delay(TimeSpan.FromSeconds(duration), true, PlayerLoopTiming.Update,
                target.destroyCancellationToken);

            // Runs from whatever alpha remains to 0, so the task completes about two durations
            // after Animate starts, around 1 second with the default 0.5.
            await LMotion.Create(target.Text.color.a, 0, duration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(target.Text)
                .AddTo(target);
        }
    }
}
