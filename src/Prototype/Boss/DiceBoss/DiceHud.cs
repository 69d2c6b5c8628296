/*
 * Shows one die's face in a HUD slot and runs a countdown that locks it in. A fill image sweeps to
 * full while a looping timer sound speeds up. On completion a check mark, a confirm sound and
 * IsConfirmed = true mark the die as confirmed. StartConfirmationTimer, CancelConfirmation and
 * ConfirmImmediately share the token source, motion handles and sound object, and both start and
 * immediate confirm first cancel any run in flight. OnDisable and OnDestroy release the same
 * resources.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using R3;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Prototype.Boss.DiceBoss
{
    public class DiceHud : MonoBehaviour
    {
        public Image DiceImage;

        [SerializeField]
        private Image fillImage;

        [SerializeField]
        private Sprite[] diceFaceSprites = Array.Empty<Sprite>();

        [SerializeField]
        private Image checkMark;

        [SerializeField]
        private GameObject cancelEffect;

        // 애니메이션/사운드 핸들
        private MotionHandle? _fillMotionHandle;
        private MotionHandle? _pitchMotionHandle;
        private SoundObject _timerSoundObj;
        private CancellationTokenSource _timerCts;
        /// <summary>
        /// True only after a countdown finishes or ConfirmImmediately runs; every
        /// CancelConfirmation, including the one each start performs, sets it back to false.
        /// </summary>
        public readonly ReactiveProperty<bool> IsConfirmed = new();

        private void Awake()
        {
            fillImage.fillAmount = 0;
            checkMark.gameObject.SetActive(false);
        }

        public void SetDiceFace(DiceFace face)
        {
            // Face values start at 1, so face 1 uses sprite index 0 and face 6 uses index 5; the
            // fill image gets the same sprite so the sweep draws over a matching face.
            DiceImage.sprite = diceFaceSprites[(byte)face - 1];
            fillImage.sprite = diceFaceSprites[(byte)face - 1];
        }

        /// <summary>
        /// 현재 Fill Amount 진행도 (0 ~ 1)
        /// </summary>
        public float GetCurrentProgress()
        {
            return fillImage.fillAmount;
        }

        /// <summary>
        /// 확정 타이머 시작 (초기 진행도 지원)
        /// </summary>
        public async UniTask StartConfirmationTimer(float confirmTime, float totalDuration, float initialProgress = 0f)
        {
            // Clearing the previous run also resets fill to 0, hides the check mark and sets
            // IsConfirmed to false before the new progress is applied.
            CancelConfirmation(false);

            _timerCts = new CancellationTokenSource();
            var token = _timerCts.Token;

            // 초기 진행도 설정 (병합 시 유지용)
            fillImage.fillAmount = initialProgress;

            // 남은 확정 시간 계산
            float remainingDuration = confirmTime * (1f - initialProgress);

            // Fill Amount 애니메이션 - LitMotion (남은 시간만큼만)
            _fillMotionHandle = LMotion.Create(initialProgress, 1f, remainingDuration)
                .BindToFillAmount(fillImage);

            // 타이머 루프 사운드 재생 및 피치 애니메이션 (전체 시간 기준)
            StopTimerSound();
            _timerSoundObj = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Dice_Timer,
                AudioType = AudioType.UISFX,
                Position = transform.position,
                Volume = 1f,
                Loop = true,
                IsRandomPitch = false,
                Pitch = 1f,
                MinDistance = 3000f,
                MaxDistance = 3000f
            });

            // The pitch ramp only starts if the sound manager returned an object, and it spans
            // totalDuration rather than the remaining time, so a resumed timer restarts its pitch
            // at 1.0.
            if (_timerSoundObj != null)
            {
                // 사운드 피치를 전체 확정 시간 동안 1.0 -> 1.8로 가속 (긴장감 조성)
                _pitchMotionHandle = LMotion.Create(1f, 1.8f, totalDuration)
                    .Bind(_timerSoundObj, (v, s) => s.SetSpeed(v));
            }

            try
            {
                // Waits the same remainingDuration the fill uses: with confirmTime 4 and
                // initialProgress 0.25 that is 3 seconds, with the fill running 0.25 to 1.
                // Cancelling _timerCts during the wait throws OperationCanceledException, which
                // skips the confirm steps below.
                await UniTask.WaitForSeconds(remainingDuration, cancellationToken: token);

                // 확정 완료 처리
                StopTimerSound();
                checkMark.gameObject.SetActive(true);
                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                {
                    SoundEnum = SoundEnum.Dice_Correct,
                    AudioType = AudioType.UISFX,
                    Position = transform.position,
                    Volume = 3f,
                    MinDistance = 3000f,
                    MaxDistance = 3000f
                });
                IsConfirmed.Value = true;
            }
            catch (OperationCanceledException)
            {
                // 타이머가 도중에 취소됨 (플레이어 병합 등)
            }
        }

        /// <summary>
        /// 확정 타이머 취소 및 초기화
        /// </summary>
        public void CancelConfirmation(bool playCancelEffect = true)
        {
            // Whether a fill sweep was still running is captured before anything is cancelled; it
            // alone decides if the cancel effect plays, so cancelling an idle or finished timer
            // shows none.
            bool wasActive = _fillMotionHandle.HasValue && _fillMotionHandle.Value.IsActive();

            if (_timerCts != null)
            {
                _timerCts.Cancel();
                _timerCts.Dispose();
                _timerCts = null;
            }

            if (wasActive)
            {
                _fillMotionHandle.Value.Cancel();
            }

            _fillMotionHandle = null;
            StopTimerSound();

            if (wasActive && playCancelEffect && cancelEffect != null)
            {
                // Switching off and on again restarts the effect even if a previous cancel left it
                // active.
                cancelEffect.SetActive(false);
                cancelEffect.SetActive(true);
            }

            fillImage.fillAmount = 0;
            checkMark.gameObject.SetActive(false);
            IsConfirmed.Value = false;
        }

        /// <summary>
        /// 이미 확정된 주사위(예: 전설의 반지 보유자 1)에 대해 즉시 확정 처리
        /// </summary>
        public void ConfirmImmediately()
        {
            // Going through the cancel path tears down any running countdown, so IsConfirmed
            // passes through false before it is set true below.
            CancelConfirmation(false);
            fillImage.fillAmount = 1f;
            checkMark.gameObject.SetActive(true);

            // 즉시 확정 사운드 재생
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Dice_Correct,
                AudioType = AudioType.UISFX,
                Position = transform.position,
                Volume = 3f,
                MinDistance = 3000f,
                MaxDistance = 3000f
            });

            IsConfirmed.Value = true;
        }

        private void StopTimerSound()
        {
            // The pitch motion is stopped first so its binding no longer drives SetSpeed on the
            // sound object this method then stops and forgets.
            if (_pitchMotionHandle.HasValue && _pitchMotionHandle.Value.IsActive())
            {
                _pitchMotionHandle.Value.Cancel();
            }

            _pitchMotionHandle = null;

            if (_timerSoundObj != null)
            {
                _timerSoundObj.StopSound(true, 0.5f); // 0.5초 페이드 아웃되며 정지
                _timerSoundObj = null;
            }
        }

        private void OnDisable()
        {
            cancelEffect.SetActive(false);
            // Disabling mid-countdown aborts the timer and resets the HUD without the cancel
            // effect, so a re-enabled HUD starts from an empty fill.
            CancelConfirmation(false);
        }

        private void OnDestroy()
        {
            // Unlike OnDisable, this only releases the token, the fill motion and the sound; it
            // does not reset the images or IsConfirmed.
            if (_timerCts != null)
            {
                _timerCts.Cancel();
                _timerCts.Dispose();
                _timerCts = null;
            }

            if (_fillMotionHandle.HasValue && _fillMotionHandle.Value.IsActive())
            {
                _fillMotionHandle.Value.Cancel();
            }

            StopTimerSound();
        }
    }
}
