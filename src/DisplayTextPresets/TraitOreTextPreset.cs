/*
 * Defines a preset asset that shows text with a four-corner color gradient and a text effect
 * location, then makes it grow, rise and vanish. OnEnable builds one builder with a white base
 * color, the corner colors and the Animate delegate, and GetBuilder returns that instance each
 * time. Animate runs its motions on the unscaled update scheduler in two phases. First the text
 * rises, fades partly and grows together. Then, after a short pause, it fades out fully and
 * shrinks to nothing.
 */
using System;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;

namespace DisplayTextPresets {
    [CreateAssetMenu(fileName = "TraitOreTextPreset", menuName = "DisplayTextPresets/TraitOreTextPreset")]
    public class TraitOreTextPreset : DisplayTextPreset {
        [SerializeField] private Color topLeftColor = new Color32(255, 126, 126, 255);
        [SerializeField] private Color bottomRightColor = new Color32(129, 255, 227, 255);
        [SerializeField] private Color topRightColor = new Color32(255, 245, 170, 255);
        [SerializeField] private Color bottomLeftColor = new Color32(255, 126, 126, 255);
        [SerializeField] private Vector3 scale = new Vector3(1.5f, 1.5f, 1f);
        [SerializeField] private float displayDuration = 0.3f;
        [SerializeField] private float disappearDuration = 0.2f;
        /// <summary>
        /// Extra pause after the first phase before the disappear phase begins.
        /// </summary>
        [SerializeField] private float interval = 0.05f;
        [SerializeField] private float height = 150;

        [SerializeField] private string textEffectLocation = "TextEffect/OreTraitEffect";

        private DisplayTextBuilder _cachedBuilder;
        private Func<DisplayText, UniTask> _cachedAnimateTask;

        void OnEnable() {
            _cachedAnimateTask = Animate;

            _cachedBuilder = new DisplayTextBuilder(textType)
                .SetFontSize(FontSize)
                .SetColor(Color.white)
                .SetTopLeftColor(topLeftColor)
                .SetBottomRightColor(bottomRightColor)
                .SetTopRightColor(topRightColor)
                .SetBottomLeftColor(bottomLeftColor)
                .SetTextEffectLocation(textEffectLocation)
                .SetAnimateTask(_cachedAnimateTask);
        }

        public override DisplayTextBuilder GetBuilder() {
            return _cachedBuilder;
        }

        /// <summary>
        /// The first three motions are not awaited, so the rise by height, the fade to 0.75 alpha
        /// and the growth to scale all run at once over displayDuration.
        /// </summary>
        protected override async UniTask Animate(DisplayText target) {
            LMotion.Create(
                    target.transform.localPosition.y,
                    target.transform.localPosition.y + height,
                    displayDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToLocalPositionY(target.transform)
                .AddTo(target);

            LMotion.Create(target.Text.color.a, 0.75f, displayDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(target.Text)
                .AddTo(target);

            LMotion.Create(target.transform.localScale, scale, displayDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToLocalScale(target.transform)
                .AddTo(target);

            // Waits displayDuration plus interval (0.3 + 0.05 = 0.35 seconds by default), ignoring
            // time scale. If the target is destroyed, the delay throws a cancellation and the
            // disappear phase never starts.
            await UniTask.Delay(
                TimeSpan.FromSeconds(displayDuration + interval),
                true, PlayerLoopTiming.Update,
                target.GetCancellationTokenOnDestroy());

            LMotion.Create(target.Text.color.a, 0, disappearDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(target.Text)
                .AddTo(target);

            // Only the shrink is awaited. The alpha fade has the same duration, so both end
            // together. InBack makes the text swell slightly before it collapses to zero scale.
            await LMotion.Create(target.transform.localScale, Vector3.zero, disappearDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(Ease.InBack)
                .BindToLocalScale(target.transform)
                .AddTo(target);
        }
    }
}
