/*
 * Plays the aftershock visual effect when the pooled object is enabled, then returns it to the
 * pool after two one-second waits.
 */
using Cysharp.Threading.Tasks;
using System;
using UnityEngine;
using UnityEngine.VFX;

public class StoneMoldyAftershock : MonoBehaviour
{
    [SerializeField] private VisualEffect aftershockEffect;

    private const float EffectDuration = 2f;
    private const float Delay = 1f;
    private void Awake()
    {
    }

    private void OnEnable()
    {
        aftershockEffect.Play();
        AftershockAsync().Forget();
    }

    private async UniTaskVoid AftershockAsync()
    {
        // The two waits add up to two seconds before release.
        await UniTask.Delay(TimeSpan.FromSeconds(Delay));

        await UniTask.Delay(TimeSpan.FromSeconds(Delay));

        PoolManager.Release(this);
    }
}
