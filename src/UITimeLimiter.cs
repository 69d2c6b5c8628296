/*
 * Shows a countdown that updates an image's colour and a text label every 0.1 s of real time,
 * turning both red and showing one decimal once fewer than 5 whole seconds remain. Show starts
 * TimerAsync, which owns a cancellation source linked to the object's lifetime, and Hide, Stop and
 * TimeOut cancel and drop that source. OnTimeIsClose fires once per Show, when the countdown first
 * drops under 5 s, and OnTimeOut fires from TimeOut once the deadline passes.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UITimeLimiter : MonoBehaviour
{
    public event Action OnTimeIsClose;
    public event Action OnTimeOut;
    /// <summary>
    /// The countdown length, in seconds, that callers show this limiter with.
    /// </summary>
    public float limitTime = 20f;
    [SerializeField] private Image timerImage;
    [SerializeField] private TMP_Text timerText;
    private ShakeUI _shakeUI;
    private CancellationTokenSource _cancellationTokenSource;
    private CanvasGroup _canvasGroup;
    [SerializeField] private Animator _animator;
    private bool _closeActionPerformed;
    private static readonly int TimeOutHash = Animator.StringToHash("TimeOut");

    private void Awake()
    {
        _canvasGroup = GetComponent<CanvasGroup>();
        _canvasGroup.alpha = 0;
        _shakeUI = timerImage.GetComponent<ShakeUI>();
    }

    public void Show(float timeLimit)
    {
        _shakeUI.transform.localPosition = Vector3.zero;
        timerImage.color = Color.white;
        timerText.color = Color.white;
        timerText.text = timeLimit.ToString("0");
        // TimerAsync runs synchronously up to its first wait, so the flag reset below still
        // happens before any tick reads it.
        TimerAsync(timeLimit).Forget();
        _canvasGroup.alpha = 1;
        _closeActionPerformed = false;
    }

    private async UniTask TimerAsync(float timeLimit)
    {
        // realtimeSinceStartup makes the countdown ignore the time scale.
        float startTime = Time.realtimeSinceStartup;
        float endTime = startTime + timeLimit;
        
        float interval = 0.1f;

        // Starting a new timer cancels the one already running, so calling Show again restarts the
        // countdown.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        while (!_cancellationTokenSource.Token.IsCancellationRequested)
        {
            await UniTask.WaitForSeconds(interval, true, cancellationToken: _cancellationTokenSource.Token);

            float diff = endTime - Time.realtimeSinceStartup;
            if (diff <= 0)
            {
                timerImage.color = Color.red;
                timerText.color = Color.red;
                timerText.text = "0.0";
                break;
            }

            // Truncation sets the threshold at 5 s. With diff 4.99 the cast gives 4 and the text
            // reads "5.0"; with diff 5.3 it gives 5 and the text reads "5".
            if ((int)diff < 5)
            {
                if (!_closeActionPerformed)
                {
                    _closeActionPerformed = true;
                    OnTimeIsClose?.Invoke();
                    _shakeUI.Shake(5, 10, 100, 90);
                }
                timerImage.color = Color.red;
                timerText.color = Color.red;
                timerText.text = $"{diff:0.0}";
            }
            else
            {
                timerImage.color = Color.white;
                timerText.color = Color.white;
                timerText.text = $"{diff:0}";
            }
        }

        // The clock is checked again, so TimeOut runs only once the deadline has actually passed.
        float realDiff = endTime - Time.realtimeSinceStartup;
        if (realDiff <= 0)
        {
            TimeOut();
        }
    }

    public void Hide()
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
        _shakeUI.transform.localPosition = Vector3.zero;
        timerText.text = "0.0";
        _canvasGroup.alpha = 0;
    }

    public void TimeOut()
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
        _shakeUI.transform.localPosition = Vector3.zero;
        timerText.text = "0.0";
        OnTimeOut?.Invoke();
        _animator.SetTrigger(TimeOutHash);
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.TimeOut,
            AudioType = AudioType.SFX,
            Position = Vector3.zero,
            MinDistance = 0.1f,
            MaxDistance = 100,
            Volume = 1,
            Pitch = 1,
            Loop = false,
        });
    }

    public void Stop()
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
    }
}
