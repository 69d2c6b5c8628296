/*
 * Pooled boss-skill floor that, once armed by OnSpawned, damages targets within half its world x
 * scale every frame. Init must follow Awake, which caches the renderer it recolours, and Init
 * schedules the disable from the skill data. Players are handled only by their owning client and
 * other targets only where the server is active, so each hit is computed in one place.
 */
using Cysharp.Threading.Tasks;
using Data;
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;

public class FloorAttack : MonoBehaviour, IPoolable
{
    private static readonly int DisableHash = Animator.StringToHash("Disable");
    
    private Animator _animator;
    private SpriteRenderer _spriteRenderer;

    protected Entity Attacker;
    private BossSkill _data;

    /// <summary>
    /// Last hit time per target; OnSpawned replaces it with a fresh map so a reused floor forgets
    /// earlier hits.
    /// </summary>
    private Dictionary<Entity, float> _attackedTime = new();
    
    public Action<Entity> OnAttack;

    protected bool IsAttacking;
    private void Awake()
    {
        _spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        _animator = GetComponent<Animator>();
    }

    protected void DisableNow()
    {
        IsAttacking = false;
        _animator.SetTrigger(DisableHash);
    }
    /// <summary>
    /// Positive infinity never disables; NaN, negative infinity or a time of zero or less disables
    /// at once; any other time waits that long unless the object is destroyed first.
    /// </summary>
    protected virtual async UniTask Disable(float time)
    {
        if (time == float.PositiveInfinity)
            return;
        if (time is float.NaN or float.NegativeInfinity or <= 0)
        {
            DisableNow();
            return;
        }

        await UniTask.WaitForSeconds(time, cancellationToken: this.GetCancellationTokenOnDestroy());
        DisableNow();
    }

    protected void Delete()
    {
        PoolManager.Release(this.gameObject);
    }

    protected virtual void Update()
    { 
        if (!IsAttacking)
            return;
        AttackClosetTarget();
    }

    public void Init(LivingEntity attacker, BossSkill data, Sprite sprite, Color color)
    {
        Attacker = attacker;
        _data = data;
        _spriteRenderer.sprite = sprite;
        _spriteRenderer.color = color;
        Disable(_data.SecondDamage).Forget();
    }

    protected virtual void AttackClosetTarget()
    {
        foreach (var target in EntityManager.GetAttackTargetsInRange(_data.SkillAttackableType,
                     transform.lossyScale.x / 2f, transform.position, yRatio: .64f))
        {
            if (target is Player player)
            {
                if (!player.isOwned)
                    continue;
            }
            else if (!NetworkServer.active)
                continue;
            
            // OnAttack fires before the damage checks, so listeners also see targets that have no
            // IDamageTaker or that the attacker cannot damage.
            OnAttack?.Invoke(target);
            if ((target.GetComponent<IDamageTaker>() ?? target.GetComponentInParent<IDamageTaker>()) is not { } damageTaker)
                continue;
            if (!Attacker.CanDamage(target))
                continue;
            // First contact records the time and hits; later contacts hit only once 0.2 seconds
            // have passed, e.g. hit at 1.0, skipped at 1.1, hit again at 1.25.
            if (!_attackedTime.TryAdd(target, Time.time))
            {
                if (Time.time - _attackedTime[target] < 0.2f)
                    continue;
                _attackedTime[target] = Time.time;
            }

            var direction = (target.transform.position - transform.position).normalized;
            if (Attacker is not LivingEntity livingEntity)
                throw new NullReferenceException();
            // Damage is the attacker's base attack damage times the skill's multiplier, e.g. 10 ×
            // 1.5 = 15 before the critical roll.
            var attackEvent = new AttackEventBuilder(Attacker, (livingEntity).Stat.AttackDamage.BaseValue * _data.AttackDamage)
                .SetTarget(target)
                .SetDirection(direction.normalized)
                .SetStrength(_data.KnockBackPower)
                .SetKnockBackTime(livingEntity.Stat.KnockBackTime.Value)
                .CalculateCritical(livingEntity)
                .SetKnockBackTime(0).Build();
            damageTaker.TakeDamage(attackEvent);
        }
    }

    public virtual void OnSpawned() {
        _attackedTime = new Dictionary<Entity, float>();
        IsAttacking = true;
    }

    public void OnDespawned()
    {
        
    }
}
