/*
 * Shows a panel with the collected/needed count for the item collector's session. It fades in and
 * grows its background when a session starts, fades out when the session ends, and rewrites the
 * count on each collected item. ShowAsync and HideAsync share one cancellation source, which
 * ResetAnimationToken replaces at the start of each call, so a new show or hide stops the previous
 * one's motions.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using ItemDetector;
using LitMotion;
using LitMotion.Extensions;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RequiredItemUI : MonoBehaviour
{
    [SerializeField]
    private ItemDetector.ItemCollector collector;

    [SerializeField]
    private TMP_Text countText;

    [SerializeField]
    private CanvasGroup canvasGroup;

    [SerializeField]
    private RectTransform contentRectTransform;

    [SerializeField]
    private RectTransform backgroundRectTransform;

    [SerializeField]
    private Vector2 fromSize;

    /// <summary>
    /// Cancels whichever show or hide motions are running and is replaced on every
    /// ResetAnimationToken call.
    /// </summary>
    CancellationTokenSource _animationCancellationTokenSource;
    ILayoutElement _contentRect;

    void Awake()
    {
        // Passing this as state lets each handler reach the instance without capturing it, and
        // RegisterTo ends every subscription when the object is destroyed.
        collector
            .SessionStartedObservable.Subscribe(
                this,
                (x, state) =>
                {
                    state.ShowAsync().Forget();
                }
            )
            .RegisterTo(destroyCancellationToken);
        collector
            .SessionEndedObservable.Subscribe(
                this,
                (x, state) =>
                {
                    state.HideAsync().Forget();
                }
            )
            .RegisterTo(destroyCancellationToken);
        collector
            .ItemCollectedObservable.Subscribe(
                this,
                (x, state) =>
                {
                    // Only the first collected and needed entries are shown, so 3 of 5 reads
                    // "3/5".
                    state.countText.text =
                        $"{x.Item1.CollectedItems[0].Amount}/{x.Item1.NeededItems[0].Amount}";
                }
            )
            .RegisterTo(destroyCancellationToken);
        canvasGroup.alpha = 0f;
        _contentRect = contentRectTransform.GetComponent<ILayoutElement>();
    }

    async UniTask ShowAsync()
    {
        ResetAnimationToken();

        if (collector.Session.CollectedItems.Length == 0)
            return;

        countText.text =
            $"{collector.Session.CollectedItems[0].Amount}/{collector.Session.NeededItems[0].Amount}";

        // The text was just changed, so the canvas and layout are rebuilt first; otherwise the
        // preferred size read below would still match the old text.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(contentRectTransform);

        // This is not awaited, so the background resize runs alongside the fade below. Both run on
        // unscaled time, so they still play when the time scale is zero.
        LMotion
            .Create(fromSize, new Vector2(_contentRect.preferredWidth, _contentRect.preferredHeight), 0.2f)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToSizeDelta(backgroundRectTransform)
            .ToUniTask(_animationCancellationTokenSource.Token);

        if (!canvasGroup) return;

        // Fades from the current alpha, so a show that interrupts a hide continues from where that
        // fade stopped.
        await LMotion
            .Create(canvasGroup.alpha, 1f, 0.2f)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToAlpha(canvasGroup)
            .AddTo(canvasGroup)
            .ToUniTask(_animationCancellationTokenSource.Token);
    }

    async UniTask HideAsync()
    {
        ResetAnimationToken();

        if (!canvasGroup) return;

        await LMotion
            .Create(canvasGroup.alpha, 0f, 0.2f)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToAlpha(canvasGroup)
            .AddTo(canvasGroup)
            .ToUniTask(_animationCancellationTokenSource.Token);
    }

    void ResetAnimationToken()
    {
        // Linking to destroyCancellationToken also cancels running motions when the object is
        // destroyed.
        _animationCancellationTokenSource?.Cancel();
        _animationCancellationTokenSource?.Dispose();
        _animationCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
    }
}
