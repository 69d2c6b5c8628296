/*
 * Scene-lifetime singleton that fades the in-game HUD in and out. Each call scales the root
 * transform between zero and one and fades the main canvas group, plus optionally the permanent
 * trait group, on an unscaled-time scheduler so a paused time scale does not stall it. Each call
 * cancels the previous call's motions through its token sources, so the latest Show or Hide wins.
 * IsVisible and InGameUIActiveChangedEvent report the requested state at the start of a call,
 * before any fade ends.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using R3;
using UnityEngine;

namespace _02.Scripts.Entity.StructureEntity.Nexus.UI
{
    [SingletonLifeTime(LifeTime.Scene)]
    public class InGameUI : MonoSingleton<InGameUI>
    {
        [SerializeField]
        private CanvasGroup canvasGroup;
        [SerializeField]
        private CanvasGroup permanentTraitCanvasGroup;
        public ReactiveProperty<bool> IsVisible { get; } = new(true);
        /// <summary>
        /// Covers the scale and main fade; the trait group has its own source, so a call with
        /// isWithPermanentTrait false leaves a running trait fade alone.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private CancellationTokenSource _permanentTraitCanvasGroupCancellationTokenSource;
        public event Action<bool> InGameUIActiveChangedEvent;

        public async UniTask ShowAsync(bool isWithPermanentTrait = true)
        {
            IsVisible.Value = true;
            InGameUIActiveChangedEvent?.Invoke(true);
            MaskLight.SetGlobalEnabled(true);
            // 기존 작업 취소 및 새 CancellationTokenSource 생성
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            // Linked to destroyCancellationToken so the motions also stop when the object is
            // destroyed.
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            // UI 스케일 코루틴
            if (isWithPermanentTrait)
            {
                _permanentTraitCanvasGroupCancellationTokenSource?.Cancel();
                _permanentTraitCanvasGroupCancellationTokenSource?.Dispose();
                _permanentTraitCanvasGroupCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            }
            // The scale motion is not awaited; only the main alpha fade decides when the call
            // completes.
            LMotion.Create(Vector3.zero, Vector3.one, ShowDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToLocalScale(transform).ToUniTask(_cancellationTokenSource.Token);

            // Without both canvas groups the call ends after starting the scale motion and leaves
            // blocksRaycasts unchanged.
            if (!canvasGroup || !permanentTraitCanvasGroup)
                return;
            // Fades start from the current alpha, so a show that interrupts a hide reverses from
            // the partly faded value.
            if(isWithPermanentTrait)
                LMotion.Create(permanentTraitCanvasGroup.alpha, 1, ShowDuration)
                    .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                    .BindToAlpha(permanentTraitCanvasGroup).AddTo(permanentTraitCanvasGroup)
                    .ToUniTask(_permanentTraitCanvasGroupCancellationTokenSource.Token);
            await LMotion.Create(canvasGroup.alpha, 1, ShowDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToAlpha(canvasGroup).AddTo(canvasGroup)
                .ToUniTask(_cancellationTokenSource.Token);
            // Raycasts come back only after the fade completes, whereas HideAsync blocks them as
            // soon as it starts.
            canvasGroup.blocksRaycasts = true;
        }

        public static float HideDuration => 0.2f;
        public static float ShowDuration => 0.2f;

        public async UniTask HideAsync(bool isWithPermanentTrait = true)
        {
            // Unlike ShowAsync, the event fires before IsVisible changes.
            InGameUIActiveChangedEvent?.Invoke(false);
            IsVisible.Value = false;
            MaskLight.SetGlobalEnabled(false);
            // 기존 작업 취소 및 새 CancellationTokenSource 생성
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            // UI 스케일 코루틴
            if (isWithPermanentTrait)
            {
                _permanentTraitCanvasGroupCancellationTokenSource?.Cancel();
                _permanentTraitCanvasGroupCancellationTokenSource?.Dispose();
                _permanentTraitCanvasGroupCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            }
            LMotion.Create(Vector3.one, Vector3.zero, HideDuration).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToLocalScale(transform).ToUniTask(_cancellationTokenSource.Token);
            if (!canvasGroup || !permanentTraitCanvasGroup)
                return;
            canvasGroup.blocksRaycasts = false;
            if(isWithPermanentTrait)
                LMotion.Create(permanentTraitCanvasGroup.alpha, 0, HideDuration)
                    .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                    .BindToAlpha(permanentTraitCanvasGroup).AddTo(permanentTraitCanvasGroup)
                    .ToUniTask(_permanentTraitCanvasGroupCancellationTokenSource.Token);
            await LMotion.Create(canvasGroup.alpha, 0, HideDuration)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToAlpha(canvasGroup).AddTo(canvasGroup)
                .ToUniTask(_cancellationTokenSource.Token);
            // Display texts are released only after the main fade has finished.
            DisplayTextUtility.ReleaseAllDisplayTexts();
        }
    }
}
