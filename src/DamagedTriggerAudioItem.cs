/*
 * Breakable item that pauses or resumes an assigned SoundObject on each hit. Hits count as one
 * damage. A per-frame loop started in Awake re-enables hits TickDelay seconds after the last one
 * when Data.IsDelay is set.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.GameLog;
using UnityEngine;

public class DamagedTriggerAudioItem : DamagedItemEvent
{
    private bool _isMusic = true;

    private CancellationTokenSource _cancellationTokenSource;
    private bool _canDamage = true;
    private SoundObject _soundObj;
    private float _timer;

    protected override void Awake()
    {
        base.Awake();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        UpdateAsync().Forget();
    }

    protected override void TakeDamagePreProcessor(AttackEvent evt)
    {
        // Damage is forced to one, even for hits blocked by the cooldown.
        evt.damage = 1;
        if (!_canDamage)
        {
            return;
        }

        base.TakeDamagePreProcessor(evt);
        if (_soundObj)
        {
            // Alternates the argument. The first hit passes true, the next false, and so on.
            _soundObj.PauseSound(_isMusic);
        }

        _isMusic = !_isMusic;
        _timer = 0;
        // Without IsDelay, hits stay enabled and every hit toggles.
        _canDamage = !Data.IsDelay;
    }

    private async UniTask UpdateAsync()
    {
        // The loop is only started when IsDelay is set. It re-enables hits once the timer reaches
        // TickDelay, and stops when the object is destroyed.
        if (Data.IsDelay)
        {
            while (!_cancellationTokenSource.IsCancellationRequested)
            {
                _timer += Time.deltaTime;
                if (_timer >= Data.TickDelay)
                {
                    _canDamage = true;
                }

                await UniTask.Yield(cancellationToken: _cancellationTokenSource.Token);
            }
        }
    }

    public void SetAuidoTrigger(SoundObject soundObj)
    {
        _soundObj = soundObj;
    }
}
