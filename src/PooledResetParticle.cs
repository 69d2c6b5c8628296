/*
 * Restarts the attached particle system cleanly each time the object is enabled. OnEnable starts a
 * task that waits two Update frames, stops the system with its particles cleared, and then plays
 * it again.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class PooledResetParticle : MonoBehaviour
{
    private ParticleSystem _particleSystem;

    private void Awake()
    {
        _particleSystem = GetComponent<ParticleSystem>();

        if (_particleSystem == null)
        {
            Debug.LogError("ParticleSystem component is missing on the GameObject.");
            return;
        }
    }

    public void OnEnable()
    {
        InternalAsync().Forget();
    }

    private async UniTask InternalAsync()
    {
        // destroyCancellationToken cancels this wait if the object is destroyed first.
        await UniTask.DelayFrame(2, PlayerLoopTiming.Update, destroyCancellationToken);
        _particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        _particleSystem.Play();
    }
}
