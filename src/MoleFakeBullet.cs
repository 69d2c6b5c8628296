/*
 * Short pooled visual: on spawn, the sprite rises to _height with an easing-out curve while the
 * object drifts sideways by up to 2 units, then it returns itself to the pool after _duration.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Rendering;

public class MoleFakeBullet : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private float _height = 8f;
    [SerializeField] private float _duration = 1f;
    
    [SerializeField] private Transform _spriteTransform;
    [SerializeField] private SortingGroup _sortingGroup;

    public void OnSpawned()
    {
        ShotAsync().Forget();
    }

    private async UniTask ShotAsync()
    {
        // Resets the sprite so a reused pooled instance starts from its base position.
        _spriteTransform.localPosition = Vector2.zero;
        _spriteTransform.DOLocalMoveY(_height, _duration).SetEase(Ease.OutQuad);
        transform.DOMoveX(transform.position.x + Random.Range(-2f, 2f), _duration).SetEase(Ease.Linear);
        await UniTask.WaitForSeconds(_duration);

        PoolManager.Release(this.gameObject);
    }

    public void OnDespawned()
    {
    }
}
