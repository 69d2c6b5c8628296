/*
 * Retimes a charge particle effect and plays it. Each listed system gets a new main duration or
 * start lifetime, then the root system on this object is played.
 */
using System.Collections.Generic;
using UnityEngine;

public class ChargeEffectDuration : MonoBehaviour
{
    [SerializeField]
    private List<ParticleSystem> _durationParticles = new List<ParticleSystem>();
    [SerializeField]
    private List<ParticleSystem> _lifeTimeParticles = new List<ParticleSystem>();
    private ParticleSystem _rootParticle;

    private void Awake()
    {
        _rootParticle = GetComponent<ParticleSystem>();
    }
    
    public void SetDuration(float duration, float lifeTime)
    {
        foreach (ParticleSystem particle in _durationParticles)
        {
            // MainModule is a struct view onto the particle system, so setting a value through
            // this local copy still changes the system.
            var main = particle.main;
            main.duration = duration;
        }

        foreach (ParticleSystem particle in _lifeTimeParticles)
        {
            var main = particle.main;
            main.startLifetime = lifeTime;
        }
        _rootParticle.Play();
    }
}
