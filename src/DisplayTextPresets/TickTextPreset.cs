/*
 * Defines a preset asset that pops text upward along a random arc and then fades it out. OnEnable
 * builds one builder with the font size, color and Animate delegate, and GetBuilder hands out that
 * same instance on every call. When Animate runs, it starts a DOTween jump in the background,
 * waits 0.4 unscaled seconds, and then fades the text alpha with LitMotion. Both steps ignore time
 * scale.
 */
using System;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using DG.Tweening;
using static LitMotion.LMotion;
using static Cysharp.Threading.Tasks.UniTask;

namespace DisplayTextPresets {
    [CreateAssetMenu(fileName = "JumpTextPreset", menuName = "DisplayTextPresets/JumpTextPreset")]
    public class TickTextPreset : DisplayTextPreset {
        [SerializeField] Color color = Color.white;
        [SerializeField] float displayDuration = 0.25f;

        /// <summary>
        /// Random ranges: radius is the offset distance in local units, angle is the tilt from
        /// straight up in degrees, and jump power is the arc height given to DOLocalJump.
        /// </summary>
        [SerializeField] private float radiusMin = 10;
        [SerializeField] private float radiusMax = 30;
        [SerializeField] private float angleMin = 10;
        [SerializeField] private float angleMax = 30;
        [SerializeField] private float jumpPowerMin = 50;
        [SerializeField] private float jumpPowerMax = 100;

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

        private static async UniTask AnimateJumpText(
            DisplayText target,
            float angleMin = 10,
            float angleMax = 30,
            float radiusMin = 1.5f,
            float radiusMax = 2f,
            float jumpPowerMin = 0.4f,
            float jumpPowerMax = 0.7f,
            float jumpDuration = 0.7f,
            int jumpNum = 1
        ) {
            if (jumpNum < 1) jumpNum = 1;

            var isRight = UnityEngine.Random.Range(0, 2) == 0;
            // Tilts away from straight up (90 degrees). For example, a roll of 20 gives 70 degrees
            // when isRight, pointing up and to the right, and 110 degrees otherwise.
            var angle = UnityEngine.Random.Range(angleMin, angleMax) * (isRight ? -1 : 1) + 90;
            var dirVector = (Vector3)new Vector2(
                Mathf.Cos(angle * Mathf.Deg2Rad),
                Mathf.Sin(angle * Mathf.Deg2Rad)
            );

            dirVector.Normalize();
            // Cos and sin already give unit length, so the offset's length equals the random
            // radius, for example 20 units within the default 10 to 30 range.
            dirVector *= UnityEngine.Random.Range(radiusMin, radiusMax);

            var jumpPower = UnityEngine.Random.Range(jumpPowerMin, jumpPowerMax);

            // SetRelative treats dirVector as an offset from the current local position, and
            // SetUpdate(true) makes the tween ignore time scale.
            await target.transform.DOLocalJump(dirVector, jumpPower, jumpNum, jumpDuration)
                .SetRelative(true)
                .SetUpdate(true);
        }

        protected override async UniTask Animate(DisplayText target) {
            // This call is not awaited, so the jump runs alongside the pause. It uses
            // displayDuration as the jump length, so with defaults the 0.25 second jump ends
            // before the fade starts.
            AnimateJumpText(
                target,
                angleMin,
                angleMax,
                radiusMin,
                radiusMax,
                jumpPowerMin,
                jumpPowerMax,
                displayDuration
            ).Forget();

            // If the target is destroyed during the 0.4 second pause, SuppressCancellationThrow
            // yields true and the fade is skipped.
            if (await WaitForSeconds(0.4f, ignoreTimeScale: true, cancellationToken: target.GetCancellationTokenOnDestroy())
                    .SuppressCancellationThrow()) return;
            await LMotion.Create(
                    target.Text.color.a,
                    0,
                    displayDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(target.Text)
                .AddTo(target);
        }
    }
}
