/*
 * Plays a networked spawn effect and then hands over a pooled monster. Any caller can send the
 * command without authority. The server's _spawnStarted flag lets only the first request through,
 * and an RPC then plays the coroutine on every client. The coroutine first shakes the object while
 * it rises 0.1 units and the shader's _Progress climbs to 0.198. It then raises _Progress toward
 * 0.285 and does a squash-and-stretch hop 0.5 units up and back down. Only the server takes
 * particles from NetworkPoolManager. At the end it takes the monster from the pool, hands it to
 * OnMonsterSpawned, releases the particles and itself, and resets the flag so the pooled object
 * can be used again. The healthRatio and spawner arguments are not used.
 */
using System.Collections;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class Monster1SpawnAnimation : MonsterSpawnAnimationBase
{
    private readonly int Progress_ID = Shader.PropertyToID("_Progress");
    [SerializeField]
    private ParticleSystem _shakeParticlePrefab;
    [SerializeField]
    private ParticleSystem _jumpParticlePrefab;
    private GameObject _jumpParticle;
    private Material _material;
    private GameObject _shakeParticle;
    private SpriteRenderer _spriteRenderer;
    private bool _spawnStarted;

    private void Awake()
    {
        _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        // Each instance gets its own copy of the material, so changing _Progress does not affect
        // other renderers that share it.
        _material = new Material(_spriteRenderer.material);
        _spriteRenderer.material = _material;
    }

    public override void SpawnMonster(float healthRatio, LivingEntity spawner)
    {
        CmdSpawnMonster();
    }

    [Command(requiresAuthority = false)]
    private void CmdSpawnMonster()
    {
        // Duplicate requests are dropped while a spawn is running. EndSpawn clears the flag again.
        if (_spawnStarted) return;
        _spawnStarted = true;
        RpcSpawnMonster();
    }

    [ClientRpc]
    private void RpcSpawnMonster()
    {
        StartCoroutine(MonsterSpawnAnimation());
    }

    private IEnumerator MonsterSpawnAnimation()
    {
        var originPos = transform.position;
        var monsterOriginScale = transform.localScale;
        var shakeCount = 8;
        var upDuration = 0.8f;
        // 0.8 / 8 gives 0.1 s per shake step.
        var oneStepDuration = upDuration / shakeCount;
        if (isServer)
        {
            _shakeParticle = NetworkPoolManager
                .Get(_shakeParticlePrefab, transform.position, Quaternion.identity).gameObject;
        }

        _spriteRenderer.material.SetFloat(Progress_ID, 0);

        DOTween.To(() => { return _spriteRenderer.material.GetFloat(Progress_ID); },
            value => { _spriteRenderer.material.SetFloat(Progress_ID, value); }, 0.198f,
            upDuration + oneStepDuration);
        transform.DOMoveY(originPos.y + 0.1f, upDuration + oneStepDuration);
        // There are shakeCount / 2 = 4 passes, each one left then right, so eight 0.1 s steps in
        // total.
        for (var i = 0; i < shakeCount / 2; i++)
        {
            transform.DOMoveX(originPos.x - 0.05f, oneStepDuration);
            yield return Yields.WaitForSeconds(oneStepDuration);
            transform.DOMoveX(originPos.x + 0.05f, oneStepDuration);
            yield return Yields.WaitForSeconds(oneStepDuration);
        }

        transform.DOMoveX(originPos.x, oneStepDuration);
        // The return to center takes 0.1 s, but the wait here is 0.2 s.
        yield return Yields.WaitForSeconds(0.2f);
        DOTween.To(() => { return _spriteRenderer.material.GetFloat(Progress_ID); },
            value => { _spriteRenderer.material.SetFloat(Progress_ID, value); }, 0.285f,
            upDuration);
        var stretchScale = new Vector3(.2f, .6f);
        var squashScale = new Vector3(.5f, .3f);
        var jumpUpDuration = 0.2f;
        // The three scale tweens start at 0, thirdDuration and 2 × thirdDuration, so the whole
        // squash fits inside the 0.2 s rise.
        var thirdDuration = jumpUpDuration / 3;
        transform.DOScale(stretchScale, thirdDuration).SetEase(Ease.OutSine);
        transform.DOScale(squashScale, thirdDuration).SetEase(Ease.InQuad).SetDelay(thirdDuration);
        transform.DOScale(monsterOriginScale, thirdDuration).SetEase(Ease.Linear).SetDelay(thirdDuration * 2);
        transform.DOMoveY(originPos.y + 0.5f, jumpUpDuration).SetEase(Ease.OutQuad);
        if (isServer)
        {
            SpawnJumpParticle();
        }

        yield return Yields.WaitForSeconds(jumpUpDuration);
        // The hop takes 0.2 s up and 0.2 s down.
        transform.DOMoveY(originPos.y, jumpUpDuration).SetEase(Ease.OutQuad);
        yield return Yields.WaitForSeconds(jumpUpDuration);
        if (isServer)
        {
            EndSpawn();
        }
    }

    private void SpawnJumpParticle()
    {
        _jumpParticle = NetworkPoolManager
            .Get(_jumpParticlePrefab, transform.position, Quaternion.identity).gameObject;
    }

    private void EndSpawn()
    {
        var monsterObj = NetworkPoolManager.Get(_monsterPrefab, transform.position, Quaternion.identity);
        OnMonsterSpawned?.Invoke(monsterObj);
        // Clearing the callback stops listeners from this spawn from firing when the pooled object
        // is used again.
        OnMonsterSpawned = null;
        NetworkPoolManager.Release(_jumpParticle);
        NetworkPoolManager.Release(_shakeParticle);
        _spawnStarted = false;
        NetworkPoolManager.Release(gameObject);
    }
}
