/*
 * Client-side shake-and-hop animation that, on the server, ends by spawning the real monster and
 * returning itself to the network pool. It starts both when a client starts the object and when
 * SpawnMonster arrives as an RPC. Awaits use destroyCancellationToken, so a destroyed object stops
 * mid-animation. The finally block hands the particle objects back to the local pool either way.
 */
using DG.Tweening;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class InstantMonsterSpawnAnimation : MonsterSpawnAnimationBase
{
    [SerializeField] private SummonType _spawnType = SummonType.Monster;

    /// <summary>
    /// Cached id of the sprite shader's _Progress value, which the tweens drive.
    /// </summary>
    private readonly int Progress_ID = Shader.PropertyToID("_Progress");

    [SerializeField] private ParticleSystem _shakeParticlePrefab;
    [SerializeField] private ParticleSystem _jumpParticlePrefab;

    private Material _material;

    private GameObject _jumpParticle;
    private GameObject _shakeParticle;

    private SpriteRenderer _spriteRenderer;

    private void Awake()
    {
        _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        // Copying the material lets each instance tween _Progress without changing the shared
        // material; OnDestroy frees the copy.
        _material = new Material(_spriteRenderer.material);

        _spriteRenderer.material = _material;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        MonsterSpawnAnimation().Forget();
    }

    [ClientRpc]
    public override void SpawnMonster(float healthRatio, LivingEntity spawner)
    {
        MonsterSpawnAnimation().Forget();
    }

    protected async UniTask MonsterSpawnAnimation()
    {
        Vector3 originPos = transform.position;
        Vector3 monsterOriginScale = transform.localScale;
        _shakeParticle = PoolManager.Get(_shakeParticlePrefab, transform.position, Quaternion.identity).gameObject;
        _shakeParticle.SetActive(true);

        try
        {
            // Progress restarts at 0 on each run, since a pooled instance keeps its material copy
            // between uses.
            _spriteRenderer.material.SetFloat(Progress_ID, 0);
            DOTween.To(() => _spriteRenderer.material.GetFloat(Progress_ID),
                value => _spriteRenderer.material.SetFloat(Progress_ID, value),
                0.198f,
                0.9f);

            transform.DOMoveY(originPos.y + 0.1f, 0.9f);

            // Four left-right cycles of 0.2 s each give 0.8 s of shaking, close to the 0.9 s rise
            // and progress tween.
            for (int i = 0; i < 4; i++)
            {
                transform.DOMoveX(originPos.x - 0.05f, 0.1f);
                await UniTask.WaitForSeconds(0.1f, cancellationToken: destroyCancellationToken);
                transform.DOMoveX(originPos.x + 0.05f, 0.1f);
                await UniTask.WaitForSeconds(0.1f, cancellationToken: destroyCancellationToken);
            }

            transform.DOMoveX(originPos.x, 0.1f);

            await UniTask.WaitForSeconds(0.2f, cancellationToken: destroyCancellationToken);

            Vector3 squashScale = new Vector3(0.2f, 0.6f);
            Vector3 stretchScale = new Vector3(0.5f, 0.3f);
            DOTween.To(() => _spriteRenderer.material.GetFloat(Progress_ID),
                value => _spriteRenderer.material.SetFloat(Progress_ID, value),
                0.285f,
                0.8f);

            // Squash, stretch and restore each take a third of 0.2 s, about 0.067 s, chained by
            // delays of one and two thirds.
            transform.DOScale(squashScale, 0.2f / 3).SetEase(Ease.OutSine);
            transform.DOScale(stretchScale, 0.2f / 3).SetEase(Ease.InQuad).SetDelay(0.2f / 3);
            transform.DOScale(monsterOriginScale, 0.2f / 3).SetEase(Ease.Linear).SetDelay(0.2f / 3 * 2);

            // The hop up lasts 0.2 s and the wait below matches it; the awaited fall then brings
            // the object back to its start height.
            transform.DOMoveY(originPos.y + 0.5f, 0.2f).SetEase(Ease.OutQuad);

            _jumpParticle = PoolManager.Get(_jumpParticlePrefab, transform.position, Quaternion.identity).gameObject;
            _jumpParticle.SetActive(true);

            await UniTask.WaitForSeconds(0.2f, cancellationToken: destroyCancellationToken);

            await transform.DOMoveY(originPos.y, 0.2f).SetEase(Ease.OutQuad)
                .ToUniTask(cancellationToken: destroyCancellationToken);

            // A monster appears only on the server, in combat mode, and while the day cycle
            // manager is absent or not changing state; otherwise the animation simply ends.
            if (NetworkServer.active && MonoSingleton<GameStateManager>.Instance.IsCombatMode.CurrentValue)
            {
                if (!NetworkSingleton<DayCycleManager>.IsExist ||
                    !NetworkSingleton<DayCycleManager>.Instance.IsChangingState)
                {
                    LivingEntity spawnedLivingEntity = WaveManager.SpawnMonster(_monsterPrefab.Data.Id, transform.position, _spawnType) as LivingEntity;
                    OnMonsterSpawned?.Invoke(spawnedLivingEntity);
                    // Clearing the callback after invoking it keeps a listener registered for this
                    // spawn from firing when the object is reused.
                    OnMonsterSpawned = null;
                }
            }

            if (NetworkServer.active)
            {
                // The server releases this object whether or not a monster was spawned.
                NetworkPoolManager.Release(gameObject);
            }
        }
        finally
        {
            if (_jumpParticle != null)
            {
                _jumpParticle.SetActive(false);
                PoolManager.Release(_jumpParticle);
            }

            if (_shakeParticle != null)
            {
                _shakeParticle.SetActive(false);
                PoolManager.Release(_shakeParticle);
            }
        }
    }

    private void OnDestroy()
    {
        // Destroys the per-instance material copy made in Awake.
        if (_material)
        {
            Destroy(_material);
            _material = null;
        }
    }
}
