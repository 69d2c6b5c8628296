/*
 * Asset preset that pops a text up, holds it, then shrinks it away. Its LitMotion motions run on
 * unscaled time, so a time scale of zero does not freeze them. OnEnable builds one
 * DisplayTextBuilder wired to Animate, and GetBuilder hands that same instance to every caller.
 * Animate runs three entry motions together, waits, then runs two exit motions and completes when
 * the scale reaches zero.
 */
using System;
using Cysharp.Threading.Tasks;
using DisplayTextAnimations;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;

namespace DisplayTextPresets
{
    [CreateAssetMenu(fileName = "WeaponTextPreset", menuName = "DisplayTextPresets/WeaponTextPreset")]
    public class WeaponTextPreset : DisplayTextPreset
    {
        private DisplayTextBuilder _cachedBuilder;
        private Func<DisplayText, UniTask> _cachedAnimateTask;

        [SerializeField] private Vector3 scale = Vector3.one * 1.4f;
        [SerializeField] private float displayDuration = 0.25f;
        [SerializeField] private float disappearDuration = 0.15f;
        [SerializeField] private float interval = 0.05f;
        [SerializeField] private float height = 100f;
        [SerializeField] private AnimationCurve curve = AnimationCurve.EaseInOut(0, 0, 1, 1);


        /// <summary>
        /// GetBuilder returns null until this has run. The serialized animation fields are read
        /// inside Animate, so changes to them apply to later calls.
        /// </summary>
        private void OnEnable()
        {
            _cachedAnimateTask = Animate;
            _cachedBuilder = new DisplayTextBuilder(textType)
                .SetFontSize(FontSize)
                .SetAnimateTask(_cachedAnimateTask);
        }

        public override DisplayTextBuilder GetBuilder()
        {
            return _cachedBuilder;
        }

        protected override async UniTask Animate(DisplayText target)
        {
            // A null or destroyed target skips all animation, and the task completes at once.
            if (target != null)
            {
                // Rises by height in local units from the current y, for example from 0 to 100
                // over 0.25 s, shaped by curve. AddTo ties each motion to the target, so the
                // motion stops if the target is destroyed.
                LMotion.Create(target.transform.localPosition.y, target.transform.localPosition.y + height, displayDuration)
                    .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                    .WithEase(curve)
                    .BindToLocalPositionY(target.transform)
                    .AddTo(target);
                
                LMotion.Create(target.Text.color.a, 1f, displayDuration)
                    .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                    .BindToColorA(target.Text)
                    .AddTo(target);
                
                LMotion.Create(target.transform.localScale, scale, displayDuration)
                    .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                    .BindToLocalScale(target.transform)
                    .AddTo(target);

                // Holds for displayDuration plus interval (0.25 + 0.05 = 0.3 s by default), so the
                // entry motions finish before the exit begins. The token cancels the wait if the
                // target is destroyed.
                await UniTask.Delay(TimeSpan.FromSeconds(displayDuration + interval), ignoreTimeScale: true, cancellationToken: target.GetCancellationTokenOnDestroy());

                LMotion.Create(target.Text.color.a, 0f, disappearDuration)
                    .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                    .BindToColorA(target.Text)
                    .AddTo(target);
                
                // Only this scale motion is awaited. The fade uses the same disappearDuration, so
                // both end together.
                await LMotion.Create(target.transform.localScale, Vector3.zero, disappearDuration)
                    .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                    .WithEase(Ease.InBack)
                    .BindToLocalScale(target.transform)
                    .AddTo(target);
            }
        }
    }
}
