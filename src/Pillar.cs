/*
 * Networked, poolable pillar whose Active and Up calls set a trigger on a child Animator one
 * second later, with the delay cancelled if the object is destroyed.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class Pillar : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    private Animator _animator;
    /// <summary>
    /// Looked up on first use and then cached.
    /// </summary>
    private Animator Animator
    {
        get
        {
            if (_animator == null)
                _animator = GetComponentInChildren<Animator>();
            return _animator;
        }
    }

    private static readonly int ActiveHash = Animator.StringToHash("Active");
    private static readonly int UpHash = Animator.StringToHash("Up");
    
    private bool _isActive;
    
    public bool IsActive => _isActive;

    public void Active()
    {
        // The flag is set at once, a second before the animation starts; spawn and despawn both
        // clear it so that pooled reuse starts inactive.
        _isActive = true;
        WaitTask(1, ActiveHash).Forget();
    }

    private async UniTask WaitTask(float time, int hash)
    {
        await UniTask.WaitForSeconds(time, cancellationToken: this.GetCancellationTokenOnDestroy());
        Animator.SetTrigger(hash);
    }

    public void Up()
    {
        WaitTask(1, UpHash).Forget();
    }

    public void OnSpawned()
    {
        _isActive = false;
    }

    public void OnDespawned()
    {
        _isActive = false;
    }
}
