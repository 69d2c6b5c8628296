/*
 * Returns this pooled object to the pool when its child particle system stops. Start sets the stop
 * action to Callback, which makes Unity call OnParticleSystemStopped once playback ends.
 */
using UnityEngine;

public class ParticleAutoRelease : MonoBehaviour
{
    private ParticleSystem _particleSystem;
    private ParticleSystem.MainModule _mainModule;
    
    private void Awake()
    {
        _particleSystem = GetComponentInChildren<ParticleSystem>();
        _mainModule = _particleSystem.main;
    }

    private void Start()
    {
        _mainModule.stopAction = ParticleSystemStopAction.Callback;
    }

    public void OnParticleSystemStopped()
    {
        PoolManager.Release(gameObject);
    }
}
