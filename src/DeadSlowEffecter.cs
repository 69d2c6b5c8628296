/*
 * Slows game time for a timed span and then ramps it back. GoSlow stores the multiplier and starts
 * SlowAsync, which calls ApplySlowEffect, waits in real time and calls RemoveSlowEffect. Each
 * apply or remove cancels the previous token source, which kills tweens still running, and links a
 * new source to the object's destroy token. A new request therefore replaces an older one, and
 * destroying the object stops them all.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class DeadSlowEffecter : NetworkSingleton<DeadSlowEffecter>
{
    [SerializeField] private float _slowInDuration = 1f;
    [SerializeField] private float _slowOutDuration = 1f;
    
    private float _timeMultiplier = 0.2f;
    /// <summary>
    /// Target for TimeManager's InverseTimeScale: the reciprocal of the multiplier, capped at 30. A
    /// multiplier of 0.2 gives 5, and 0.01 gives 30.
    /// </summary>
    private float OriginMultiplier => Mathf.Min(1f / _timeMultiplier, 30f);
    
    CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
    private void ApplySlowEffect(float duration = 1f)
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        
        // SetUpdate(true) runs the tween on unscaled time, which it needs because it lowers
        // timeScale itself.
        DOTween.To(() => Time.timeScale, x => Time.timeScale = x, 1f * _timeMultiplier, duration)
            .SetUpdate(true)
            .WithCancellation(_cancellationTokenSource.Token);
        // Scaling the fixed step with timeScale keeps physics steps per real second the same: 0.02
        // × 0.2 = 0.004 game seconds, which is 0.02 real seconds at scale 0.2.
        DOTween.To(() => Time.fixedDeltaTime, x => Time.fixedDeltaTime = x, 0.02f * _timeMultiplier, duration)
            .SetUpdate(true)
            .WithCancellation(_cancellationTokenSource.Token);
        DOTween.To(() => TimeManager.Instance.InverseTimeScale, x => TimeManager.Instance.InverseTimeScale = x, OriginMultiplier, duration)
            .SetUpdate(true)
            .WithCancellation(_cancellationTokenSource.Token);
    }
    
    private void RemoveSlowEffect(float duration = 1f)
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        DOTween.To(() => Time.timeScale, x => Time.timeScale = x, 1f, duration)
            .SetUpdate(true)
            .WithCancellation(_cancellationTokenSource.Token);
        DOTween.To(() => Time.fixedDeltaTime, x => Time.fixedDeltaTime = x, 0.02f, duration)
            .SetUpdate(true)
            .WithCancellation(_cancellationTokenSource.Token);
        DOTween.To(() => TimeManager.Instance.InverseTimeScale, x => TimeManager.Instance.InverseTimeScale = x, 1f, duration)
            .SetUpdate(true)
            .WithCancellation(_cancellationTokenSource.Token);
    }

    private async UniTask SlowAsync(float slowDuration = 2f, float slowInDuration = 1f, float slowOutDuration = 1f)
    {
        ApplySlowEffect(slowInDuration);
        // The wait runs on unscaled time from the start of the slow-in. With duration 2, in 1 and
        // out 1, it waits 1 s, the ramp out takes 1 s, and the whole effect lasts 2 s. The token
        // is the one ApplySlowEffect just created, so a newer GoSlow cancels this wait before its
        // RemoveSlowEffect runs.
        await UniTask.WaitForSeconds(slowDuration - slowOutDuration, true, PlayerLoopTiming.Update,  _cancellationTokenSource.Token);
        RemoveSlowEffect(slowOutDuration);
    }

    /// <param name="duration"> 슬로우 효과가 적용되어 있는 시간</param>
    /// <param name="slowInDuration"> 슬로우 효과가 적용되기까지 걸리는 시간</param>
    /// <param name="slowOutDuration"> 슬로우 효과가 해제되기까지 걸리는 시간</param>
    /// <param name="slowTimeMultiplier"> 슬로우 효과의 배율</param>
    public void GoSlow(float duration = 2f, float slowInDuration = 1f, float slowOutDuration = 1f, float slowTimeMultiplier = 0.2f)
    {
        // Set before SlowAsync starts because ApplySlowEffect reads it for all three targets.
        _timeMultiplier = slowTimeMultiplier;
        SlowAsync(duration, slowInDuration, slowOutDuration).Forget();
    }
}
