/*
 * Shared base for the plug and consent ends. Detection and plug-out drive the show and hide
 * animation and sounds on all clients through RPCs. IsUsing keeps repeated detections from
 * replaying the show effect. Subclasses spawn their own item and call OnCreateConsentPlug to
 * notify subscribers. On despawn, unplug subscribers are cleared for pooled reuse.
 */
using System;
using _02.Scripts.Entity.Item;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class IPlugConsentBehaviour : NetworkBehaviour, IPoolable
{
    protected bool IsUsing;
    protected bool IsOn;
    public event Action OnUnPlugEvent;
    public event Action OnCreateConsentPlugEvent;
    [SerializeField] private Animator _animator;
    public virtual void OnDetected()
    {
        // Only the first detection after a plug-out shows and plays the sound; further detections
        // just keep IsUsing true.
        if (!IsUsing)
        {
            RpcTurnOnAnimation();
            RpcPlayAvailableSound();
        }
        IsUsing = true;
    }

    public virtual void OnPlugOut()
    {
        IsUsing = false;
        // Subscribers are notified before the hide animation and sound are sent.
        OnUnPlugEvent?.Invoke();
        RpcTurnOffAnimation();
        RpcPlayDisableSound();
    }
    
    /// <summary>
    /// Nothing in this class sets IsOn, so this returns false unless a subclass changes it.
    /// </summary>
    public virtual bool GetIsOn() => IsOn;

    public virtual void OnSpawned()
    {
    }

    [ClientRpc]
    public void RpcDoMove(Vector3 position, float duration)
    {
        // Each client runs its own tween to the target.
        transform.DOMove(position, duration);
    }
    
    public virtual void OnDespawned()
    {
        // Clearing unplug handlers stops a pooled instance from firing handlers left from its last
        // use; the creation event is left as is.
        OnUnPlugEvent = null;
    }
    
    public virtual void RemoveConsentPlug()
    {
    }

    protected void OnCreateConsentPlug()
    {
        OnCreateConsentPlugEvent?.Invoke();
    }

    [ClientRpc]
    protected void RpcTurnOnAnimation()
    {
        _animator.SetTrigger(AnimatorHash.Show);
    }
    
    [ClientRpc]
    protected void RpcTurnOffAnimation()
    {
        _animator.SetTrigger(AnimatorHash.Hide);
    }
    
    [ClientRpc]
    protected void RpcPlayAvailableSound()
    {
        // Both sounds play at this object's position with volume 0.5, audible from 2 to 6 units.
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Ghost_ChargerOn,
            AudioType = AudioType.SFX,
            Volume = 0.5f,
            MinDistance = 2f,
            MaxDistance = 6f,
            Position = transform.position,
            IsRandomPitch = false,
        });
    }
    
    [ClientRpc]
    protected void RpcPlayDisableSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Ghost_ChargerOff,
            AudioType = AudioType.SFX,
            Volume = 0.5f,
            MinDistance = 2f,
            MaxDistance = 6f,
            Position = transform.position,
            IsRandomPitch = false,
        });
    }
}
