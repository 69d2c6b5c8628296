/*
 * Restarts this object's particle effect from a clean state whenever OnSpawned is called.
 */
using UnityEngine;

public class EffectInitializer : MonoBehaviour, IPoolSpawn
{
    private ParticleSystem _particleSystem;
    private void Awake()
    {
        _particleSystem = GetComponent<ParticleSystem>();
    }
    public void OnSpawned()
   {
        if (_particleSystem != null)
        {
            // Clearing before playing drops particles left over from the object's previous use.
            _particleSystem.Clear();
            _particleSystem.Play();
        }
    }
}
