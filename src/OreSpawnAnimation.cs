/*
 * Client-side reveal that slides an ore up from below while raising its shader progress, then on
 * the server spawns the real ore entity and releases itself. Awake copies the sprite material so
 * the tween affects only this instance, and OnDestroy frees the copy.
 */
using DG.Tweening;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class OreSpawnAnimation : NetworkBehaviour
{
    private readonly int _progressID = Shader.PropertyToID("_Progress");
    [SerializeField] private ParticleSystem shakeParticlePrefab;
    [SerializeField] protected LivingEntity prefab;

    private Material _material;
    private SpriteRenderer _spriteRenderer;

    private void Awake()
    {
        _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        _material = new Material(_spriteRenderer.material);

        _spriteRenderer.material = _material;
    }

    public override void OnStartClient()
    {
        SpawnOre().Forget();
    }

    private async UniTask SpawnOre()
    {
        Vector3 originPos = transform.position;
        Vector3 oreOriginScale = transform.localScale;
        GameObject shakeParticle =
            PoolManager.Get(shakeParticlePrefab, transform.position, Quaternion.identity).gameObject;
        shakeParticle.SetActive(true);

        // Progress runs from 0 to 1 over the same 0.8 s as the rise.
        _spriteRenderer.material.DOFloat(1, _progressID, 0.8f).From(0).SetEase(Ease.Linear);

        // The ore starts one Y-scale below its position, e.g. a Y scale of 1 starts it 1 unit
        // lower, and rises linearly back to the original height.
        await transform.DOMoveY(originPos.y, 0.8f).From(originPos.y - oreOriginScale.y)
            .SetEase(Ease.Linear);

        shakeParticle.SetActive(false);
        PoolManager.Release(shakeParticle);

        if (NetworkServer.active)
        {
            NetworkPoolManager.Get(prefab, transform.position, Quaternion.identity);
            NetworkPoolManager.Release(gameObject);
        }
    }

    private void OnDestroy()
    {
        if (_material)
        {
            Destroy(_material);
            _material = null;
        }
    }
}
