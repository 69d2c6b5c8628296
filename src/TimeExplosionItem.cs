/*
 * Counts down a pooled timed explosive and blows it up when the count runs low. OnSpawned resets
 * the timer and starts a following countdown sound. OnEnable starts a per-frame async loop, and
 * OnDisable cancels it and pauses the sound. The loop updates the timer text, starts a shake once
 * under three seconds, and requests the explosion once the timer reaches one second. OnDespawned
 * resets the timer and stops the sound.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Serialization;
using TMPro;
using HyperUnityLib;

public class TimeExplosionItem : ItemEventBehaviour, IPoolable
{
    [SerializeField]
    private ExplosionHandle explosionHandle;
    [SerializeField]
    private TMP_Text timerText;
    
    [SerializeField]
    private float time = 60;

    /// <summary>
    /// Not reset in OnEnable, so a disable and re-enable without despawning continues from where it
    /// stopped.
    /// </summary>
    private float timer = 60f;
    private bool _isShake;

    private void Update()
    {
        if(!timerText) return;
        // Copies the item's world scale onto the text each frame.
        timerText.transform.localScale = transform.lossyScale;
    }

    private void OnEnable()
    {
        Item.itemSpriteTransform.localRotation = Quaternion.identity;
        // Linking to destroyCancellationToken ends the loop if the object is destroyed as well as
        // when it is disabled.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        _isShake = false;
        if (_soundObject)
        {
            _soundObject.PauseSound(false);
        }
        Explode().Forget();
    }

    private CancellationTokenSource _cancellationTokenSource;
    private DG.Tweening.Tweener _shakeTweener;
    private SoundObject _soundObject;

    private void OnDisable()
    {
        _cancellationTokenSource.Cancel();
        _isShake = false;
        _shakeTweener?.Kill();

        if (_soundObject)
        {
            _soundObject.PauseSound(true);
        }
    }

    public void OnSpawned()
    {
        timer = time;
        _soundObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.DynamiteCountdown,
            IsFollowTarget = true,
            FollowTarget = transform,
            Position = transform.position
        });
    }

    public void OnDespawned()
    {
        timer = time;
        if (_soundObject)
        {
            _soundObject.StopSound(true);
        }
    }

    private async UniTask Explode()
    {
        while (!_cancellationTokenSource.IsCancellationRequested)
        {
            timer -= Time.deltaTime;
            if(timerText)
                timerText.text = FormatTimerText(timer);

            // Explosion fires at one second remaining, not zero. With time set to 60, it goes off
            // after about 59 seconds of enabled frames.
            var timeEnd = timer <= 1f;
            if (timer < 3f && !_isShake)
            {
                // Guarded by _isShake so the three-second shake starts only once per enable.
                _shakeTweener = Item.itemSpriteTransform.DOShakeRotation(3f,  8, 90, 90f);
                _isShake = true;
            }
            if (timeEnd)
            {
                explosionHandle.CmdExplosion(Item);
                // Cancelling here as well as breaking stops any other check of this token from
                // running the loop again.
                _cancellationTokenSource.Cancel();
                break;
            }
            
            await UniTask.Yield();
        }
    }

    private static string FormatTimerText(float timer)
    {
        float seconds = timer % 59f;
        return $"0:{seconds:0}";
    }
    
    public override bool Weaved() => true;
}
