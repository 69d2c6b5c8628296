using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

/// <summary>
/// A gas cloud or field on its own: every TickInterval the server hands each living entity of the
/// target types inside its radius to OnEntityCollision (by default it poisons them for
/// duration). It may follow a transform, and with releaseOnEnd it returns to the pool once its
/// lifetime is over; otherwise its owner releases it.
/// </summary>
public class StandAloneGas : MonoBehaviour, IPoolSpawn, IPoolDespawn
{
    private const float TickInterval = 0.5f;

    private EntityType _targetType;
    private Entity _attacker;
    private float _duration;
    private float _damage;
    private float _radius;
    private float _lifeTime;
    private bool _releaseOnEnd;
    private float _startTime;
    private float _nextTick;
    private Transform _followTarget;
    private Vector2 _followOffset;
    private readonly List<LivingEntity> _targets = new();

    /// <summary>
    /// traitActivateTime is how long the field acts; with canRegen it goes back to the pool when
    /// that time is over, so it can be taken out again.
    /// </summary>
    public void Initialize(EntityType targetType, Entity attacker, float duration, float damage, float radius,
        float traitActivateTime = float.PositiveInfinity, bool canRegen = false)
    {
        _targetType = targetType;
        _attacker = attacker;
        _duration = duration;
        _damage = damage;
        _radius = radius;
        _lifeTime = traitActivateTime;
        _releaseOnEnd = canRegen;
        _startTime = Time.time;
        _nextTick = Time.time;
    }

    public void SetTarget(Transform target, Vector2 offset)
    {
        _followTarget = target;
        _followOffset = offset;
    }

    public void OnSpawned() => _followTarget = null;

    public void OnDespawned()
    {
        _followTarget = null;
        _attacker = null;
    }

    private void Update()
    {
        if (_followTarget) transform.position = (Vector2)_followTarget.position + _followOffset;

        if (_releaseOnEnd && Time.time - _startTime >= _lifeTime)
        {
            _releaseOnEnd = false;
            PoolManager.Release(gameObject);
            return;
        }

        if (!NetworkServer.active || Time.time < _nextTick) return;
        _nextTick = Time.time + TickInterval;

        _targets.Clear();
        foreach (var entity in MonoSingleton<EntityManager>.Instance.GetEntitiesByType(_targetType))
            if (entity is LivingEntity { IsDead: false } living &&
                Vector2.Distance(living.transform.position, transform.position) <= _radius)
                _targets.Add(living);
        foreach (var living in _targets)
            OnEntityCollision(living, _attacker, _duration, _damage);
    }

    protected virtual void OnEntityCollision(LivingEntity livingEntity, Entity attacker, float duration, float damage)
    {
        livingEntity.LastingEffectHolder.Add(new LastingEffects.PoisonEffect(attacker, duration));
    }
}
