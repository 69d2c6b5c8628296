/*
 * Boss ring with a snow particle effect. Emission is switched off and the effect is stopped on
 * spawn and on despawn, and RpcPlaySnowEffect turns emission on and plays the effect on clients.
 */
using Mirror;
using UnityEngine;

public class SnowmanBossRing : BossRing
{
    [SerializeField]
    private ParticleSystem _snowEffect;

    public override void OnSpawned()
    {
        base.OnSpawned();
        
        // The emission module is a struct wrapper, but setting it through this local still changes
        // the particle system.
        var emission = _snowEffect.emission;
        emission.enabled = false;
        
        _snowEffect.Stop();
    }

    public override void OnDespawned()
    {
        base.OnDespawned();
        
        var emission = _snowEffect.emission;
        emission.enabled = false;
        
        _snowEffect.Stop();
    }

    [ClientRpc]
    public void RpcPlaySnowEffect()
    {
        var emission = _snowEffect.emission;
        emission.enabled = true;
        _snowEffect.Play();
        
    }
}
