using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// One cloud (or floor flame) of a group that a helper or effect spawns and damages through:
/// it reports the living entities of its target types within its range, lives for its duration,
/// then fades and returns to the pool, raising OnDespawn. Clouds of one prefab at the same spot
/// replace each other (FadeOutNearby).
/// </summary>
public class GroupFart : MonoBehaviour, IPoolSpawn, IPoolDespawn
{
    private const float FadeTime = 0.5f;
    private static readonly List<GroupFart> Active = new();

    private EntityType _target;
    private float _range;
    private CancellationTokenSource _lifeCts;
    private SpriteRenderer[] _renderers;
    private float[] _alphas;

    public event Action<GroupFart> OnDespawn;

    /// <summary>While set (during a cut-scene), a cloud is gone as soon as it is initialized.</summary>
    public static bool IsBanned;

    private void Awake()
    {
        _renderers = GetComponentsInChildren<SpriteRenderer>(true);
        _alphas = Array.ConvertAll(_renderers, r => r.color.a);
    }

    public void Initialize(EntityType target, float range, float duration)
    {
        _target = target;
        _range = range;
        _lifeCts?.Cancel();
        if (IsBanned)
        {
            FadeOut(0f);
            return;
        }
        _lifeCts = new CancellationTokenSource();
        LiveAsync(duration, _lifeCts.Token).Forget();
    }

    private async UniTaskVoid LiveAsync(float duration, CancellationToken token)
    {
        if (await UniTask.Delay(TimeSpan.FromSeconds(duration), cancellationToken: token).SuppressCancellationThrow())
            return;
        FadeOut(FadeTime);
    }

    public IEnumerable<Entity> GetTargetsInRange()
    {
        foreach (var entity in MonoSingleton<EntityManager>.Instance.GetEntitiesByType(_target))
            if (entity is LivingEntity { IsDead: false } &&
                Vector2.Distance(entity.transform.position, transform.position) <= _range)
                yield return entity;
    }

    /// <summary>Fades the cloud out over time seconds and returns it to the pool.</summary>
    public void FadeOut(float time)
    {
        _lifeCts?.Cancel();
        if (!Active.Remove(this)) return;
        foreach (var spriteRenderer in _renderers) spriteRenderer.DOFade(0f, time);
        ReleaseAsync(time).Forget();
    }

    private async UniTaskVoid ReleaseAsync(float time)
    {
        await UniTask.Delay(TimeSpan.FromSeconds(time));
        PoolManager.Release(gameObject);
    }

    /// <summary>Fades out the live clouds of the named prefab within radius of position.</summary>
    public static void FadeOutNearby(Vector3 position, string prefabName, float radius)
    {
        foreach (var fart in Active.ToArray())
            if (fart.name.StartsWith(prefabName) && Vector2.Distance(fart.transform.position, position) <= radius)
                fart.FadeOut(FadeTime);
    }

    /// <summary>Removes every live cloud at once.</summary>
    public static void ClearAll()
    {
        foreach (var fart in Active.ToArray())
            fart.FadeOut(0f);
    }

    public void OnSpawned()
    {
        Active.Add(this);
        for (var i = 0; i < _renderers.Length; i++)
        {
            var color = _renderers[i].color;
            color.a = _alphas[i];
            _renderers[i].color = color;
        }
    }

    public void OnDespawned()
    {
        _lifeCts?.Cancel();
        Active.Remove(this);
        OnDespawn?.Invoke(this);
    }
}
