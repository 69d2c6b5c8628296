/*
 * Plays a shake-and-jump animation with particles and a shader progress tween, then lets the
 * server spawn a monster and return this object to the network pool. SpawnMonster, a client RPC,
 * stores the health ratio and spawner and starts the animation without awaiting it. Monsters
 * spawned for a spawner are tracked, and OnDeath, driven by the global death event, prunes that
 * list and kills what remains once the spawner dies.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GrassMonsterSpawnAnimation : MonsterSpawnAnimationBase
{
    [SerializeField] ParticleSystem _shakeParticlePrefab;
    [SerializeField] ParticleSystem _jumpParticlePrefab;

    LivingEntity _spawner;

    GameObject _jumpParticle;
    private Material _material;
    private readonly int Progress_ID = Shader.PropertyToID("_Progress");
    float _healthRatio = 1f;

    GameObject _shakeParticle;
    SpriteRenderer _spriteRenderer;

    private void Awake()
    {
        _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        // Copying the material makes the _Progress tweens affect only this instance; OnDestroy
        // destroys the copy.
        _material = new Material(_spriteRenderer.material);
        _spriteRenderer.material = _material;
        GameEvent.Subscribe<InGameEvent.LivingEntity.DeathEvent>(OnDeath);

        // In any other active scene the object is destroyed at the end of this frame.
        if (SceneManager.GetActiveScene().name != "GameMerge")
        {
            Destroy(gameObject);
        }
    }

    void OnDeath(InGameEvent.LivingEntity.DeathEvent deathEvent)
    {
        LivingEntity livingEntity = deathEvent.Target as LivingEntity;
        // Any dead entity leaves the tracked list, so only monsters still alive are killed when
        // the spawner dies.
        if (_entities.Contains(livingEntity))
            _entities.Remove(livingEntity);


        // 스포너가 죽으면 소환한 몬스터 삭제
        if (_spawner != null && livingEntity == _spawner)
        {
            foreach (LivingEntity entity in _entities)
            {
                entity.Kill();
            }
            _entities.Clear();
        }
    }

    [ClientRpc]
    public override void SpawnMonster(float healthRatio, LivingEntity spawner)
    {
        // Runs on each receiving client; only where NetworkServer is active, as on a host, does
        // the animation go on to spawn a monster.
        _healthRatio = healthRatio;
        _spawner = spawner;
        MonsterSpawnAnimation().Forget();
    }
    List<LivingEntity> _entities = new();

    protected async UniTask MonsterSpawnAnimation()
    {
        Vector3 originPos = transform.position;
        Vector3 monsterOriginScale = transform.localScale;

        // Taken before the try so the finally block returns it even if a destroy cancels a wait.
        _shakeParticle = PoolManager.Get(_shakeParticlePrefab, transform.position, Quaternion.identity).gameObject;
        _shakeParticle.SetActive(true);

        try
        {
            _spriteRenderer.material.SetFloat(Progress_ID, 0);

            // Over 0.9 s _Progress goes from 0 to 0.198 and the object rises 0.1, while four ±0.05
            // swings of 0.1 s each fill 0.8 s of that time.
            DOTween.To(() => _spriteRenderer.material.GetFloat(Progress_ID), (value) => _spriteRenderer.material.SetFloat(Progress_ID, value), 0.198f, 0.9f);
            transform.DOMoveY(originPos.y + 0.1f, 0.9f);

            for (int i = 0; i < 4; i++)
            {
                transform.DOMoveX(originPos.x - 0.05f, 0.1f);
                await UniTask.WaitForSeconds(0.1f, cancellationToken: destroyCancellationToken);

                transform.DOMoveX(originPos.x + 0.05f, 0.1f);
                await UniTask.WaitForSeconds(0.1f, cancellationToken: destroyCancellationToken);
            }
            transform.DOMoveX(originPos.x, 0.1f);
            await UniTask.WaitForSeconds(0.2f, cancellationToken: destroyCancellationToken);

            // Each scale step lasts 0.266666667 / 4 ≈ 0.067 s and the delays chain them, so
            // stretch, squash and restore take about 0.2 s, the same as the rise.
            Vector3 boingBOingScale = new(0.2f, 0.6f);
            Vector3 squashScale = new(0.5f, 0.3f);

            DOTween.To(() => _spriteRenderer.material.GetFloat(Progress_ID), (value) => _spriteRenderer.material.SetFloat(Progress_ID, value), 0.285f, 0.8f);
            transform.DOScale(boingBOingScale, 0.266666667f / 4).SetEase(Ease.OutSine);
            transform.DOScale(squashScale, 0.266666667f / 4).SetEase(Ease.InQuad).SetDelay(0.266666667f / 4);
            transform.DOScale(monsterOriginScale, 0.266666667f / 4).SetEase(Ease.Linear).SetDelay(0.266666667f / 2);
            transform.DOMoveY(originPos.y + 0.5f, 0.2f).SetEase(Ease.OutQuad);

            _jumpParticle = PoolManager.Get(_jumpParticlePrefab, transform.position, Quaternion.identity).gameObject;
            _jumpParticle.SetActive(true);

            await UniTask.WaitForSeconds(0.2f, cancellationToken: destroyCancellationToken);
            await transform.DOMoveY(originPos.y, 0.2f).SetEase(Ease.OutQuad).ToUniTask(TweenCancelBehaviour.Kill, destroyCancellationToken);

            // Spawns only in combat mode with no day-cycle change under way; a missing
            // DayCycleManager counts as no change, and a dead spawner cancels the spawn.
            if (NetworkServer.active && MonoSingleton<GameStateManager>.Instance.IsCombatMode.CurrentValue && (!NetworkSingleton<DayCycleManager>.IsExist || !NetworkSingleton<DayCycleManager>.Instance.IsChangingState))
            {
                if ((_spawner != null && !_spawner.IsDead) || _spawner == null)
                {
                    LivingEntity monster = WaveManager.SpawnMonster(_monsterPrefab.Data.Id, transform.position, SummonType.Monster, PingType.None) as LivingEntity;
                    if (monster != null)
                    {
                        // For example, max health 200 with ratio 0.25 starts the monster at 50.
                        monster.SetHealth(monster.Stat.MaxHealth.Value * _healthRatio);
                    }
                    OnMonsterSpawned?.Invoke(monster);
                    OnMonsterSpawned = null;

                    if (_spawner != null)
                        _entities.Add(monster);
                }
            }
            if (NetworkServer.active)
            {
                // Released whether or not a monster was spawned.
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
        // Unity does not free a material made with new Material on its own, so the copy is
        // destroyed here.
        if (_material)
        {
            Destroy(_material);
            _material = null;
        }
    }
}
