/*
 * Defines ScriptableObject presets that set up and animate pop-up text. In OnEnable, each concrete
 * preset builds one DisplayTextBuilder with its color, font size and its own Animate method, and
 * GetBuilder returns that same instance on every call. Animate starts position and scale motions
 * on unscaled time and waits slightly longer than the move. It then fades the text's alpha toward
 * 0.2 while awaiting a final scale motion, so the returned task ends when the text has finished
 * its exit. Every motion is tied to the target with AddTo, and the wait uses the target's destroy
 * token.
 */
using System;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

namespace DisplayTextPresets
{
    [CreateAssetMenu(fileName = "CurveYScaleShakePosTextPreset", menuName = "DisplayTextPresets/CurveYScaleShakePosTextPreset")]
    public class CriticalTextPreset : DisplayTextPreset
    {
        [SerializeField] private AnimationCurve yCurve = AnimationCurve.Constant(0, 1, 1);
        [SerializeField] private AnimationCurve xCurve = AnimationCurve.Constant(0, 1, 1);
        [SerializeField] private AnimationCurve scaleCurve = AnimationCurve.Linear(0, 1f, 1, 1);
        [SerializeField] private Vector3 scale = Vector3.one;
        [SerializeField] private Color color = Color.white;
        /// <summary>
        /// Drives both position motions and the pause before the exit; the pause is this value plus
        /// 0.05 s, so 0.25 gives a 0.30 s wait.
        /// </summary>
        [SerializeField] private float displayDuration = 0.25f;
        [SerializeField] private float scaleDuration = 0.25f;
        [SerializeField] private float height = 100f;
        [SerializeField] private float width = 30f;
        [SerializeField] private float disappearDuration = 0.25f;
        [SerializeField] private string textEffectLocation = "TextEffect/CriticalTextEffect";

        // 캐시된 결과 빌더
        private DisplayTextBuilder _cachedBuilder;

        // 애니메이션 작업을 캐싱
        private Func<DisplayText, UniTask> _cachedAnimateTask;

        /// <summary>
        /// Runs when the asset is loaded or enabled, so changes to color, FontSize or
        /// textEffectLocation made later only reach the builder when OnEnable runs again. The
        /// delegate is stored once here rather than made on each build.
        /// </summary>
        private void OnEnable()
        {
            // 애니메이션 작업을 한 번만 생성하여 캐시
            _cachedAnimateTask = Animate;

            // 빌더를 한 번만 생성하여 캐시
            _cachedBuilder = (new DisplayTextBuilder()
                .SetColor(color)
                .SetFontSize(FontSize)
                .SetTextEffectLocation(textEffectLocation)
                .SetAnimateTask(_cachedAnimateTask));
        }

        public override DisplayTextBuilder GetBuilder()
        {
            // Returns the same instance on every call; it is null until OnEnable has run.
            return _cachedBuilder;
        }

        /// <summary>
        /// The first three motions are not awaited, so they run alongside the delay below; AddTo
        /// stops each one if the target is destroyed.
        /// </summary>
        protected override async UniTask Animate(DisplayText target)
        {
            // Y축 움직임 애니메이션
            LMotion
                .Create(target.transform.localPosition.y, target.transform.localPosition.y + height, displayDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(yCurve)
                .BindToLocalPositionY(target.transform)
                .AddTo(target);

            // The horizontal drift covers half of width, e.g. 30 moves the text 15 units to the
            // right, eased by xCurve.
            LMotion
                .Create(target.transform.localPosition.x,
                    target.transform.localPosition.x + width * 0.5f,
                    displayDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(xCurve)
                .BindToLocalPositionX(target.transform)
                .AddTo(target);

            // Uses scaleDuration rather than displayDuration, so this scaling can end before or
            // after the wait, depending on the two values.
            LMotion
                .Create(target.transform.localScale, scale, scaleDuration)
                .WithEase(scaleCurve)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToLocalScale(target.transform)
                .AddTo(target);

            // 대기
            await UniTask.Delay(TimeSpan.FromSeconds(displayDuration + 0.05f), ignoreTimeScale: true, cancellationToken: target.GetCancellationTokenOnDestroy());

            // 사라지는 효과
            LMotion
                .Create(target.Text.color.a, 0.2f, disappearDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(target.Text)
                .AddTo(target);

            // Only this shrink to zero is awaited; the alpha fade uses the same disappearDuration,
            // so both end together when Animate completes.
            await LMotion
                .Create(target.transform.localScale, Vector3.zero, disappearDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(Ease.InBack)
                .BindToLocalScale(target.transform)
                .AddTo(target);
        }
    }

    /// <summary>
    /// Follows the same flow as CriticalTextPreset, with these differences: one duration drives the
    /// move, the scale and the wait; the full width is used for the drift; the scale motion has no
    /// curve; and the exit scales toward disappearScale with InSine.
    /// </summary>
    [CreateAssetMenuAttribute(fileName = "CurveXYTextPreset", menuName = "DisplayTextPresets/CurveXYTextPreset")]
    public class CurveXYTextPreset : DisplayTextPreset
    {
        [SerializeField] private Color color = Color.white;
        [SerializeField] private float disappearDuration = 0.25f;

        [SerializeField] private float duration = 0.25f;
        [SerializeField] private float height = 100f;
        [SerializeField] private float width = 20f;
        [SerializeField] private Vector3 scale = Vector3.one;
        /// <summary>
        /// Target of the exit scale motion; the default doubles x and y while keeping z at 1.
        /// </summary>
        [SerializeField] private Vector3 disappearScale = new(2, 2, 1);
        [SerializeField] private AnimationCurve yCurve = AnimationCurve.Linear(0, 0, 1, 1);
        [SerializeField] private AnimationCurve xCurve = AnimationCurve.Linear(0, 0, 1, 1);

        // 캐시된 결과 빌더
        private DisplayTextBuilder _cachedBuilder;

        // 애니메이션 작업을 캐싱
        private Func<DisplayText, UniTask> _cachedAnimateTask;

        private void OnEnable()
        {
            // 애니메이션 작업을 한 번만 생성하여 캐시
            _cachedAnimateTask = Animate;

            // 빌더를 한 번만 생성하여 캐시
            _cachedBuilder = (new DisplayTextBuilder(textType)
                .SetFontSize(FontSize)
                .SetColor(color)
                .SetAnimateTask(_cachedAnimateTask));
        }

        public override DisplayTextBuilder GetBuilder()
        {
            return _cachedBuilder;
        }

        protected override async UniTask Animate(DisplayText target)
        {
            // Y축 움직임 애니메이션
            LMotion
                .Create(target.transform.localPosition.y, target.transform.localPosition.y + height, duration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(yCurve)
                .BindToLocalPositionY(target.transform)
                .AddTo(target);

            LMotion
                .Create(target.transform.localPosition.x, target.transform.localPosition.x + width, duration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(xCurve)
                .BindToLocalPositionX(target.transform)
                .AddTo(target);

            LMotion
                .Create(target.transform.localScale, scale, duration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToLocalScale(target.transform)
                .AddTo(target);


            // 대기
            await UniTask.Delay(TimeSpan.FromSeconds(duration + 0.05f), ignoreTimeScale: true, cancellationToken: target.GetCancellationTokenOnDestroy());

            // 사라지는 효과
            LMotion
                .Create(target.Text.color.a, 0.2f, disappearDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(target.Text)
                .AddTo(target);

            await LMotion
                .Create(target.transform.localScale, disappearScale, disappearDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(Ease.InSine)
                .BindToLocalScale(target.transform)
                .AddTo(target);
        }
    }

    public abstract class DisplayTextPreset : ScriptableObject
    {
        /// <summary>
        /// The property's backing field holds the serialized data, and FormerlySerializedAs lets
        /// assets saved under the old name fontSize keep their value.
        /// </summary>
        [field: FormerlySerializedAs("fontSize")]
        [field: SerializeField] public int FontSize { get; private set; } = 50;
        public TextType textType;

        public abstract DisplayTextBuilder GetBuilder();

        protected abstract UniTask Animate(DisplayText target);
    }
}
