/*
 * Scene-scoped singleton credit panel that fades and scales in, starts the AutoScroll, and can
 * hide itself once scrolling ends. Show and Hide share _isAnimating, so a call made mid-animation
 * is dropped, and when isCanCloseManually is set both keep the panel's UIStackManager registration
 * in step. IsShowing raises OnShowStateChanged only on a real change.
 */
using System;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace TitleMenu.MainMenu.Credit
{
    [SingletonLifeTime(LifeTime.Scene)]
    public class CreditScreen : MonoSingleton<CreditScreen>, IManagedUI
    {
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private AutoScroll autoScroll;
        [SerializeField] private bool isCanCloseManually = true;
        /// <summary>
        /// True for the length of a show or hide animation; OnCloseRequested refuses a close while
        /// it is set.
        /// </summary>
        private bool _isAnimating;

        private bool _isShowing;
        public bool IsShowing
        {
            get => _isShowing;
            private  set
            {
                if (_isShowing == value)
                {
                    return;
                }
                
                _isShowing = value;
                OnShowStateChanged?.Invoke(_isShowing);
            }
        }
        
        public event Action<bool> OnShowStateChanged;

        protected override void Awake()
        {
            base.Awake();
            gameObject.SetActive(false);
        }

        /// <summary>
        /// async void, so the OperationCanceledException raised when the object is destroyed
        /// mid-wait is caught here rather than escaping.
        /// </summary>
        public async void Show(bool autoClose = false)
        {
            try
            {
                if (_isAnimating)
                {
                    return;
                }

                if (isCanCloseManually)
                {
                    UIStackManager.PushUI(this);
                }

                _isAnimating = true;
                IsShowing = true;
                gameObject.SetActive(true);

                autoScroll.ResetScroll();
                autoScroll.Scrolling = IsShowing;
                
                if (canvasGroup)
                {
                    // The fade is not awaited; it runs alongside the awaited 0.7-to-1 scale tween,
                    // both lasting 0.1 seconds.
                    LMotion.Create(0f, 1f, 0.1f)
                        .BindToAlpha(canvasGroup)
                        .AddTo(canvasGroup);

                    await LMotion.Create(Vector2.one * 0.7f, Vector2.one, 0.1f).BindToLocalScaleXY(transform)
                        .ToUniTask(destroyCancellationToken);
                }

                // With no CanvasGroup both tweens are skipped and the panel appears at once.
                _isAnimating = false;

                if (!autoClose)
                {
                    return;
                }

                // With autoClose, this polls AutoScroll.IsEnded each frame and hides when it turns
                // true.
                await UniTask.WaitUntil(() => autoScroll.IsEnded, cancellationToken: destroyCancellationToken);
                Hide();
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
        }

        public Transform Transform => transform;

        /// <summary>
        /// Hide runs its animation on its own, so the returned task completes before the panel is
        /// actually gone.
        /// </summary>
        UniTask IManagedUI.Hide()
        {
            Hide();
            return UniTask.CompletedTask;
        }

        public bool OnCloseRequested()
        {
            return !_isAnimating;
        }

        public void MoveToFront()
        {
        }

        public void OutOfFocus()
        {
        }

        private async void Hide()
        {
            if (_isAnimating)
            {
                return;
            }

            _isAnimating = true;
            // The scale-down is not awaited; only the fade is, so without a CanvasGroup the object
            // is deactivated right away.
            LMotion.Create(Vector2.one, Vector2.one * 0.7f, 0.1f).BindToLocalScaleXY(transform);
            if (canvasGroup)
            {
                await LMotion.Create(1f, 0f, 0.1f).BindToAlpha(canvasGroup).AddTo(canvasGroup);
            }

            gameObject.SetActive(false);
            _isAnimating = false;
            IsShowing = false;
            autoScroll.Scrolling = IsShowing;

            if (isCanCloseManually)
            {
                UIStackManager.UnregisterUI(this);
            }
        }

        public bool IsEnded => autoScroll.IsEnded;
    }
}
