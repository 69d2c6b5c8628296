/*
 * Makes a pooled LivingEntity shrug off attacks for 0.8 seconds after each spawn. Awake hooks a
 * damage pre-processor, and OnSpawned starts a timer task that holds _isInvincible true for that
 * window. The pre-processor reads the flag to zero each attack. OnDespawned cancels the running
 * timer.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class IgnoreDirectAttack : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    private LivingEntity _livingEntity;
    private bool _isInvincible;
    private CancellationTokenSource _cancellationTokenSource;

    public void OnDespawned()
    {
        _cancellationTokenSource?.Cancel();
    }

    public void OnSpawned()
    {
        _cancellationTokenSource?.Cancel();
        // Linking to destroyCancellationToken also stops the timer when the object is destroyed,
        // not only on despawn.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        InvincibleTime(0.8f, _cancellationTokenSource).Forget();
    }

    private async UniTask InvincibleTime(float time, CancellationTokenSource cancellationTokenSource)
    {
        _isInvincible = true;
        await UniTask.Delay(System.TimeSpan.FromSeconds(time), cancellationToken: cancellationTokenSource.Token);
        _isInvincible = false;
    }

    private void Awake()
    {
        _livingEntity = GetComponent<LivingEntity>();
        _livingEntity.TakeDamagePreProcessor.AddPreProcessor(OnAttackPreProcessor);
    }

    private void OnAttackPreProcessor(AttackEvent attackEvent)
    {
        if (!_isInvincible) return;

        attackEvent.damage = 0f;
        attackEvent.isProcessable = false;
    }
}
