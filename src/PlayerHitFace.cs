/*
 * Shows a hit-face object for a limited time and plays a hit sound whenever the player takes
 * damage on the client or the player's item is kicked. Awake subscribes both handlers, and each
 * one starts HitFace without awaiting it and then calls HitSound. HitFace cancels any earlier
 * pending hide, so a new hit restarts the timer.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;

public class PlayerHitFace : MonoBehaviour
{
    [FormerlySerializedAs("_hitFaceTransform")] [SerializeField]
    private Transform hitFaceTransform;
    private CancellationTokenSource _cancellationTokenSource;
    private Player _player;

    private void Awake()
    {
        _player = GetComponent<Player>();
        _player.OnClientDamageTaken += OnClientDamageTaken;
        _player.Item.OnKicked += OnKicked;
    }

    private void OnKicked(object sender, ItemEventArgs e) {
        HitFace(0.5f).Forget();
        HitSound();
    }

    private void OnClientDamageTaken(AttackEvent attackEvent)
    {
        // Without bounce parameters, no face is shown and no sound is played.
        if (EntityHitBounce.HitBounceParameter == null)
        {
            return;
        }
        
        // The face stays visible for 1.5 times the bounce duration, for example 0.3 seconds when
        // the duration is 0.2.
        HitFace(EntityHitBounce.HitBounceParameter.duration * 1.5f).Forget();
        HitSound(attackEvent.damage < 10);
    }

    private void HitSound(bool isLowDamage = false) { 
        if (!SoundManager.IsExist) {
            return;
        }
        
        bool isLocalPlayer = _player.isLocalPlayer;
        
        // For example, a low-damage hit on the local player gives 0.6 × 0.5 = 0.3, and a full hit
        // on another player gives 0.4.
        float volume = (isLocalPlayer ? 0.6f : 0.4f) * (isLowDamage ? 0.5f : 1f);
        
        SoundManager.Instance.PlaySound(new SoundData() {
            SoundEnum = SoundEnum.PlayerHitted,
            AudioType = AudioType.SFX,
            Volume = volume,
            MinDistance = isLocalPlayer? 100f : 1f,
            MaxDistance = isLocalPlayer? 100f : 6f,
            Position = _player.CenterPos,
            IsRandomPitch = true
        });
    }

    private async UniTask HitFace(float delay)
    {
        // This stops the previous delay, so its hide step does not cut the new display short.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        
        hitFaceTransform.gameObject.SetActive(true);
        // Scaled time is used, so a lower time scale keeps the face visible longer.
        await UniTask.Delay(TimeSpan.FromSeconds(delay), ignoreTimeScale: false, cancellationToken: _cancellationTokenSource.Token);
        
        hitFaceTransform.gameObject.SetActive(false);
    }
}
