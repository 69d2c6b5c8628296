/*
 * Animates a text that rises by height while it fades to 0.75 alpha and grows to scale, then fades
 * fully and shrinks to nothing. OnEnable creates the builder once with the font size, colour and
 * Animate delegate, and GetBuilder returns that shared instance. All motions use unscaled time and
 * are attached to the target. Animate returns at once when the target is null.
 */
using System;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using DelayType = Cysharp.Threading.Tasks.DelayType;

namespace DisplayTextPresets
{
    [CreateAssetMenu(fileName = "OreTextPreset", menuName = "DisplayTextPresets/OreTextPreset")]
    public class OreTextPreset : DisplayTextPreset
    {
        [SerializeField] private Color color = Color.blue;
        [SerializeField] private Vector3 scale = Vector3.one * 1.4f;
        [SerializeField] private float displayDuration = 0.25f;
        [SerializeField] private float disappearDuration = 0.15f;
        [SerializeField] private float interval = 0.05f;
        [SerializeField] private float height = 100;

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
            // Unity's overloaded == also treats a destroyed object as null, so this check prevents
            // binding motions to a dead transform.
            if (target == null)
                return;

            LMotion.Create(target.transform.localPosition.y, target.transform.localPosition.y + height, displayDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToLocalPositionY(target.transform)
                .AddTo(target);
            // The three motions start together and share displayDuration, so position, alpha and
            // scale all finish in the same frame.
            LMotion.Create(target.Text.color.a, 0.75f, displayDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(target.Text)
                .AddTo(target);
            LMotion.Create(target.transform.localScale, scale, displayDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToLocalScale(target.transform)
                .AddTo(target);
            // The defaults give 0.25 + 0.05 = 0.3 s, which leaves a short pause at full size
            // before the exit. The wait is cancelled if the target is destroyed.
            await UniTask.Delay(TimeSpan.FromSeconds(displayDuration + interval), DelayType.UnscaledDeltaTime,
                PlayerLoopTiming.Update, target.GetCancellationTokenOnDestroy());
            
            LMotion.Create(target.Text.color.a, 0f, disappearDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(target.Text)
                .AddTo(target);
            // InBack first pulls slightly past the current scale and then collapses to zero. The
            // alpha fade above runs alongside it for the same length of time.
            await LMotion.Create(target.transform.localScale, Vector3.zero, disappearDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(Ease.InBack)
                .BindToLocalScale(target.transform)
                .AddTo(target);
        }
    }
}
