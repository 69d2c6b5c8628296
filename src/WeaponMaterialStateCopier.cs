/*
 * Copies a weapon handler's shader rank onto the listed sprite renderers and particle systems. It
 * copies once, or again each time the handler raises OnWeaponShaderStateChanged. The subscription
 * is dropped when the pool despawns the object or when it is destroyed, so a reused instance stops
 * following its old handler.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponMaterialStateCopier : MonoBehaviour, IPoolDespawn
{
    [SerializeField] private List<SpriteRenderer> targetSpriteRenderers = new();
    [SerializeField] private List<ParticleSystem> targetParticleSystems = new();
    
    [SerializeField] private bool copyOnlyFirstTime;
    private WeaponHandler _weaponHandler;

    
    public void SetTargetWeaponHandler(WeaponHandler targetWeaponHandler)
    {
        // With copyOnlyFirstTime set, only the immediate copy below happens and later shader
        // changes are not followed.
        if (!copyOnlyFirstTime)
        {
            targetWeaponHandler.OnWeaponShaderStateChanged += CopyWeaponMaterialState;    
        }
        CopyWeaponMaterialState(targetWeaponHandler);
        // Stored even when not subscribed; removing a handler that was never added to a C# event
        // does nothing, so the cleanup below is harmless in that case.
        _weaponHandler = targetWeaponHandler;
    }

    private void CopyWeaponMaterialState(WeaponHandler handler)
    {
        foreach (var spriteRenderer in targetSpriteRenderers)
        {
            handler.SetWeaponShaderRank(spriteRenderer);
        }
        foreach (var particleSystem in targetParticleSystems)
        {
            handler.SetWeaponShaderRank(particleSystem);
        }

    }

    public void OnDespawned()
    {
        // Clearing the reference keeps a later OnDestroy from unsubscribing a second time.
        if (_weaponHandler != null)
        {
            _weaponHandler.OnWeaponShaderStateChanged -= CopyWeaponMaterialState;    
            _weaponHandler = null;
        }
    }

    public void OnDestroy()
    {
        if (_weaponHandler != null)
        {
            _weaponHandler.OnWeaponShaderStateChanged -= CopyWeaponMaterialState;    
            _weaponHandler = null;
        }
    }
}
