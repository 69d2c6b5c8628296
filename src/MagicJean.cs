/*
 * Shows a pooled sprite that can be given a sprite and tint, and fires its animator's "Disable"
 * trigger after a delay. Delete returns it to the pool, and the animator is rebound on spawn and
 * despawn so reused instances restart from default state.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class MagicJean : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    static readonly int DisableHash = Animator.StringToHash("Disable");
    Animator _animator;
    private SpriteRenderer _spriteRenderer;
    void Awake()
    {
        _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        _animator = GetComponent<Animator>();
    }
    public void DisableTimmer(float time)
    {
        // Starts the delay without awaiting it, so the caller returns at once.
        Disable(time).Forget();
    }
    private async UniTask Disable(float time)
    {
        // Converts seconds to milliseconds, e.g. 1.5 becomes 1500; the cast truncates leftover
        // fractions.
        await UniTask.Delay((int)(time * 1000));
        _animator.SetTrigger(DisableHash);
    }

    protected void Delete()
    {
        PoolManager.Release(gameObject);
    }
    public void SetSprite(Sprite sprite)
    {
        _spriteRenderer.sprite = sprite;
    }

    public void SetColor(Color color)
    {
        _spriteRenderer.color = color;
    }

    public void OnSpawned()
    {
        _animator.Rebind();
    }
    public void OnDespawned()
    {
        _animator.Rebind();
    }
}
