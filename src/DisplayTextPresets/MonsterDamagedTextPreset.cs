/*
 * Animates a damage number that rises by a randomised height over a randomised time, then fades
 * out. OnEnable creates the builder and the animation delegate once, and GetBuilder returns that
 * builder unchanged. The motions run on unscaled time and are bound to the target's lifetime.
 */
using System;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;

using UnityEngine;
using DelayType = Cysharp.Threading.Tasks.DelayType;

namespace DisplayTextPresets
{
    [CreateAssetMenu(fileName = "CurveYDisappearTextPreset", menuName = "DisplayTextPresets/CurveYDisappearTextPreset")]
    public class MonsterDamagedTextPreset : DisplayTextPreset
    {
        [SerializeField] private float height = 1;
        [SerializeField] private float heightRandomGap = 0.5f;
        [SerializeField] private float displayRandomGap = 0.5f;
        [SerializeField] private AnimationCurve curve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        [SerializeField] private Color color = Color.white;
        [SerializeField] private float displayDuration = 0.5f;
        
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
            // Each value uses its own Random.Range(-1f, 1f) draw, so with the defaults duration
            // falls between 0 and 1 s and addHeight between 0.5 and 1.5. For example, if both
            // draws are 0.4, the text rises 1.2 over 0.7 s.
            var duration = displayDuration + displayRandomGap * UnityEngine.Random.Range(-1f, 1f);
            var addHeight = height + heightRandomGap * UnityEngine.Random.Range(-1f, 1f);
            LMotion.Create(target.transform.localPosition.y, target.transform.localPosition.y + addHeight, duration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(curve)
                .BindToLocalPositionY(target.transform)
                .AddTo(target);
            await UniTask.Delay(TimeSpan.FromSeconds(duration), DelayType.UnscaledDeltaTime,
                PlayerLoopTiming.Update, target.GetCancellationTokenOnDestroy());
            // The fade takes half the rise time, 0.35 s in that example. Awaiting it makes the
            // task end when the text is fully transparent.
            await LMotion.Create(target.Text.color.a, 0, duration * 0.5f)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(target.Text)
                .AddTo(target);
        }
    }
}
