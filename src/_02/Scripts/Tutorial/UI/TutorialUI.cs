/*
 * Shows the tutorial state taken from the root phase: the running child's instruction text, a
 * marker over its target, and a header. Each change of running child swaps the text subscription,
 * updates the marker and header, and plays an entry animation. Language and input cache changes
 * call the same method with the same phase, which refreshes without animating. Where the server is
 * active, ten seconds without a new phase start a looping pulse on the panel that lasts until the
 * next phase arrives.
 */
using System;
using _02.Scripts.Tutorial.Root;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DelayType = LitMotion.DelayType;

namespace _02.Scripts.Tutorial.UI
{
    public class TutorialUI : MonoBehaviour
    {
        [SerializeField]
        private TutorialRootPhase tutorialRootPhase;
        [SerializeField]
        private LanguageText tutorialHeaderText;
        [SerializeField]
        private TMP_Text tutorialText;

        [SerializeField]
        private Image targetImage;
        [SerializeField]
        private Image blinkingImage;
        [SerializeField]
        private Image panelImage;
        [SerializeField]
        private Image outlineImage;
        [SerializeField]
        private AnimationCurve scaleXAnimationCurve;
        [SerializeField]
        private AnimationCurve scaleYAnimationCurve;
        
        /// <summary>
        /// Remembers the phase last shown, so a repeat call with the same phase counts as a refresh
        /// and skips the animations.
        /// </summary>
        private Phase _lastRunningPhase;
        /// <summary>
        /// Subscription to the current phase's text. It is disposed before each new subscription
        /// and on destroy.
        /// </summary>
        private IDisposable _disposable;
        /// <summary>
        /// Non-null while the continue pulse runs, and its presence also stops the idle timer.
        /// </summary>
        private System.Threading.CancellationTokenSource _continueNotificationCancellationTokenSource;
        /// <summary>
        /// Seconds since the last phase change or pulse start, counted only while no pulse is
        /// running.
        /// </summary>
        private float _timer = 0f;

        
        
        private void Awake()
        {
            tutorialRootPhase.RunningChild
                .Subscribe(OnRunningPhaseChanged)
                .AddTo(gameObject);
            LanguageManager.ObservableLanguage
                .Subscribe(OnLanguageChanged)
                .AddTo(gameObject);
            InputManager.OnCacheUpdated
                .Subscribe(OnInputCacheUpdated)
                .AddTo(gameObject);
        }

        private void OnRunningPhaseChanged(Phase runningPhase)
        {
            // Compared by reference. The language and input callbacks pass the same phase, so this
            // is false for them.
            var isUpdatedPhase = _lastRunningPhase != runningPhase;
            _lastRunningPhase = runningPhase;
            
            if (runningPhase is IPhaseString stringPhase)
            {
                _disposable?.Dispose();
                // Both phase bases back PhaseString with a ReactiveProperty, which pushes its
                // current text on subscribe, so the label updates at once.
                _disposable = stringPhase.PhaseString.Subscribe(OnPhaseStringChanged);
            }
            
            if (runningPhase is ITargetTransformPhase targetTransformPhase)
            {
                targetImage.gameObject.SetActive(true);
                // Places the marker immediately, and Update then follows the target every frame.
                targetImage.transform.position = targetTransformPhase.TargetTransform.position;
            }
            else
            {
                targetImage.gameObject.SetActive(false);
            }

            if (runningPhase is IRootPhase rootPhase)
            {
                // Set only when the running child itself implements IRootPhase. Otherwise the
                // header keeps its previous key.
                tutorialHeaderText.SetKey(rootPhase.RootPhaseName);
            }
            
            if (!isUpdatedPhase)
            {
                return;
            }
            
            // A new phase stops any running pulse and clears its handle so the timer resumes. It
            // also restores the outline color and panel scale before the entry animation plays.
            _continueNotificationCancellationTokenSource?.Cancel();
            _continueNotificationCancellationTokenSource?.Dispose();
            _continueNotificationCancellationTokenSource = null;
            outlineImage.color = Color.white;
            panelImage.transform.localScale = Vector3.one;
            _timer = 0f;
            
            // Sweeps the blinking image from x -700 to 700 in 0.24 s. The scheduler ignores time
            // scale, so the sweep still plays while Time.timeScale is 0.
            LMotion.Create(new Vector2(-700, 0f), new Vector2(700f, 0f), 0.24f)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToAnchoredPosition(blinkingImage.transform as RectTransform);
            
            // Both axes run from 1 to 2 over 0.3 s, each through its own curve. The curves
            // therefore decide the scale at every moment, including the final one.
            LMotion.Create(1f, 2f, 0.3f)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(scaleXAnimationCurve)
                .BindToLocalScaleX(panelImage.transform);
            
            LMotion.Create(1f, 2f, 0.3f)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(scaleYAnimationCurve)
                .BindToLocalScaleY(panelImage.transform);
        }

        private void OnLanguageChanged(LanguageCode language)
        {
            OnRunningPhaseChanged(_lastRunningPhase);
        }
        
        private void OnInputCacheUpdated(Unit unit)
        {
            OnRunningPhaseChanged(_lastRunningPhase);
        }

        private void Update()
        {
            // The idle timer, the pulse and the marker tracking run only where the Mirror server
            // is active. Elsewhere all of Update is skipped.
            if (!NetworkServer.active)
            {
                return;
            }
            
            if (_continueNotificationCancellationTokenSource == null)
            {
                _timer += Time.deltaTime;
            }
            
            // For example, at 60 fps the pulse starts about 600 frames after the last phase
            // change, as long as no pulse was running.
            if (_timer >= 10f)
            {
                _timer = 0f;
                // The pulse method creates its cancellation source before its first await, so the
                // timer stops counting from the next frame.
                TutorialContinueNotification().Forget();
            }
            
            if (tutorialRootPhase.RunningChild.Value is not ITargetTransformPhase targetTransformPhase)
            {
                return;
            }
            // Skips a missing or destroyed target, so the marker stays at its last position.
            if (!targetTransformPhase.TargetTransform)
            {
                return;
            }
            targetImage.transform.position = targetTransformPhase.TargetTransform.position;
        }

        private async UniTask TutorialContinueNotification()
        {
            _continueNotificationCancellationTokenSource = new System.Threading.CancellationTokenSource();
            var token = _continueNotificationCancellationTokenSource.Token;
            
            
            while (true)
            {
                // The scale pulse isn't awaited and runs alongside the color pulse. Each takes a
                // 0.1 s delay plus two 0.3 s yoyo legs, so one pass of the loop lasts about 0.7 s.
                LMotion.Create(Vector2.one, Vector2.one * 1.02f, 0.3f)
                    .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                    .WithEase(Ease.InOutQuad)
                    .WithDelay(0.1f, DelayType.FirstLoop, useCachedDelayValue: true)
                    .WithLoops(2, LoopType.Yoyo)
                    .BindToLocalScaleXY(panelImage.transform)
                    .ToUniTask(token);
                // Awaiting the color pulse sets the pace of the loop. Cancelling the token stops
                // the awaited motion, which ends the loop.
                await LMotion.Create(Color.white, Color.yellow, 0.3f)
                    .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                    .WithEase(Ease.InOutQuad)
                    .WithDelay(0.1f, DelayType.FirstLoop, useCachedDelayValue: true)
                    .WithLoops(2, LoopType.Yoyo)
                    .BindToColor(outlineImage)
                    .ToUniTask(token);
            }
        }

        private void OnPhaseStringChanged(string phaseString)
        {
            tutorialText.text = phaseString;
        }

        private void OnDestroy()
        {
            // The other subscriptions are tied to the game object with AddTo and end together with
            // it.
            _disposable?.Dispose();
        }
    }
}
