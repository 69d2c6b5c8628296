/*
 * Keeps the wire start of the connected socket in step with this battery's own wire start. It can
 * also run a battery countdown that unplugs the socket after _batteryLifeTime seconds. Each
 * countdown replaces the token source. Despawn and unplug cancel that source and clear it, so a
 * cancelled countdown stops at its next yield instead of reaching the unplug call.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.VFX;

public class BossBattery : IConsentBehaviour
{
    [SerializeField] private float _batteryLifeTime = 20f;
    [SerializeField] private VisualEffect _lightningEffect;
    private CancellationTokenSource _cancellationTokenSource;
    private Vector3 _lastPosition;

    /// <summary>
    /// Sends the position only when it has moved since the last push, and only while a socket is
    /// attached.
    /// </summary>
    private void Update()
    {
        if (_lastPosition != _wireStartTransform.position && Consent != null)
        {
            Consent.ChangeStartPos(_wireStartTransform.position);
            _lastPosition = _wireStartTransform.position;
        }
    }

    /// <summary>
    /// Cancelling and disposing the previous source first means only the newest countdown stays
    /// alive.
    /// </summary>
    private async UniTask UseBatteryAsync()
    {
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = new CancellationTokenSource();

        float startTime = Time.time;
        // Measured with Time.time, so with the default 20 seconds the loop yields once per frame
        // until 20 seconds have passed.
        while ((Time.time - startTime) < _batteryLifeTime)
        {
            await UniTask.Yield(_cancellationTokenSource.Token);
        }
        if (Consent != null)
        {
            Consent.PlugOut();
        }
    }

    public override void OnDespawned()
    {
        _lightningEffect.Stop();
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        // Nulling the field lets the null-conditional calls skip a disposed source on the next
        // despawn, unplug or countdown.
        _cancellationTokenSource = null;
    }

    public override void OnSpawned()
    {
        _lightningEffect.Stop();
        // Marks the battery as on again after pooling, so sockets that check the battery's on
        // state see it as working.
        IsOn = true;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
    }

    public override void OnDetected()
    {
        base.OnDetected();
    }

    public override void OnPlugOut()
    {
        base.OnPlugOut();
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
    }
}
