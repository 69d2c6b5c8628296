/*
 * Drives a pooled sprite's alpha with DOTween: spawning snaps it transparent, FadeIn tweens it to
 * the target alpha, and FadeOut tweens it back to zero.
 */
using DG.Tweening;
using UnityEngine;

public class SpriteEffectFade : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private float _fadeTime = 0.5f;
    [SerializeField] private float _targetAlpha = 0.8f;
    private SpriteRenderer _spriteRenderer;

    private void Awake()
    {
        _spriteRenderer = GetComponent<SpriteRenderer>();
    }

    public void FadeOut()
    {
        // Fades out in half the fade-in time, such as 0.25 s with the default 0.5.
        _spriteRenderer.DOFade(0f, _fadeTime/2f);
    }

    public void FadeIn()
    {
        _spriteRenderer.DOFade(_targetAlpha, _fadeTime);
    }

    public void OnSpawned()
    {
        _spriteRenderer.DOFade(0f, 0f);
    }

    public void OnDespawned()
    {
    }
}
