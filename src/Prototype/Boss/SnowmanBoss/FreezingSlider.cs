/*
 * Shows a UI bar that tracks the stack of a freezing effect on a lasting-effect holder. Initialize
 * must run first: it finds the effect, subscribes to stack changes and effect removal, and plays a
 * 0.2 s scale-in. Each stack change tweens the fill toward stack divided by 4. Removal of the
 * freezing effect tears down the subscriptions, scales the bar out and returns it to the pool.
 * Removal of a freeze effect only resets the stack to 1.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using R3;
using LastingEffects;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace Prototype.Boss.SnowmanBoss {
    public class FreezingSlider : MonoBehaviour, IAsyncDisposable {
        [SerializeField] private Image fillImage;

        private LastingEffectHolder _lastingEffectHolder;
        private FreezingEffect _freezingEffect;

        private MotionHandle? _showMotionHandle;
        private MotionHandle? _fillMotionHandle;
        private IDisposable _fillSubscription;

        [SuppressMessage("ReSharper", "Unity.IncorrectMethodSignature")]
        public async ValueTask Initialize(LastingEffectHolder lastingEffectHolder) {
            _lastingEffectHolder = lastingEffectHolder;
            // Throws rather than leave a bar with nothing to track, because both subscriptions
            // below depend on this effect.
            _freezingEffect = lastingEffectHolder.GetEffect<FreezingEffect>() ??
                              throw new InvalidOperationException("FreezingEffect not found on LastingEffectHolder");

            _fillSubscription =
                _freezingEffect.CurrentStack.Subscribe(OnFreezingStackChanged);
            lastingEffectHolder.OnClientLastingEffectRemoved += OnClientLastingEffectRemoved;

            _showMotionHandle = LSequence.Create()
                .Join(LMotion.Create(0f, 1f, 0.2f).WithEase(Ease.InQuad)
                    .BindToLocalScaleX(transform))
                .Join(LMotion.Create(0f, 1f, 0.2f).WithEase(Ease.OutQuad)
                    .BindToLocalScaleY(transform))
                .Run();

            fillImage.fillAmount = 1;

            await _showMotionHandle.Value;
        }

        private void OnClientLastingEffectRemoved(LastingEffect effect) {
            // A freeze effect ending resets the freezing stack to 1 instead of disposing the bar,
            // and the new fill reaches the bar through the stack subscription.
            if (effect is FreezeEffect) {
                if (_freezingEffect != null) {
                    _freezingEffect.CurrentStack.Value = 1;
                }

                return;
            }

            if (effect is not FreezingEffect) return;

            _ = DisposeAsync();
        }

        private void OnFreezingStackChanged(float newStack) {
            // Four stacks fill the bar: stack 2 gives 0.5, and stack 6 clamps to 1.
            var newFillAmount = Mathf.Clamp01(newStack / 4f);
            // Cancels any running fill tween so the new one starts from the fill currently shown
            // instead of competing with it.
            _fillMotionHandle?.TryCancel();
            _fillMotionHandle = LMotion.Create(fillImage.fillAmount, newFillAmount, 0.2f)
                .WithEase(Ease.OutQuad).BindToFillAmount(fillImage);
        }

        private void Start() {
        }

        [SuppressMessage("ReSharper", "Unity.IncorrectMethodSignature")]
        public async ValueTask DisposeAsync() {
            _fillSubscription?.Dispose();
            _fillSubscription = null;
            _fillMotionHandle?.TryCancel();
            _fillMotionHandle = null;
            // Unsubscribes before the scale-out, so removal events during the 0.2 s hide cannot
            // reach this handler and start another DisposeAsync.
            _lastingEffectHolder.OnClientLastingEffectRemoved -= OnClientLastingEffectRemoved;
            _freezingEffect = null;
            _showMotionHandle?.TryCancel();

            await LSequence.Create()
                .Join(LMotion.Create(1f, 0f, 0.2f).WithEase(Ease.InQuad).BindToLocalScaleX(transform))
                .Join(LMotion.Create(1f, 0f, 0.2f).WithEase(Ease.OutQuad).BindToLocalScaleY(transform))
                .Run();
            // The bar goes back to the pool only after the hide animation has finished.
            PoolManager.Release(this);
        }
    }
}
