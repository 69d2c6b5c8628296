/*
 * Collects the fields of an AttackEvent through chained setters, each returning the same builder,
 * and copies them into a new AttackEvent on Build. Unset fields keep their defaults: melee damage
 * type, zero direction, position and strength, 0.2 knockback time and every flag false. A critical
 * hit can be rolled from a living entity's critical percent, either on the builder or directly on
 * an existing event.
 */
using System;
using ZLinq;

[Serializable]
public class AttackEventBuilder
{
    private Entity _attacker;
    private float _damage;
    private UnityEngine.Vector2 _direction = UnityEngine.Vector2.zero;
    private float _strength;
    private float _knockBackTime = 0.2f;
    private UnityEngine.Vector2 _position = UnityEngine.Vector2.zero;
    private bool _isCritical;
    private bool _isForceKill;
    private bool _ignoreEffect;
    private bool _ignoreText;
    private DamageType _damageType = DamageType.Melee;
    private Entity _target;
    private bool _isGroggyCritical;


    /// <summary>
    /// Target stays null until SetTarget, and the other fields keep their declared defaults.
    /// </summary>
    public AttackEventBuilder(Entity attacker, float damage)
    {
        _attacker = attacker;
        _damage = damage;
    }

    /// <summary>The damage is the attacker's own attack damage (none for an entity without stats).</summary>
    public AttackEventBuilder(Entity attacker)
        : this(attacker, attacker is LivingEntity living ? living.Stat.AttackDamage.Value : 0f)
    {
    }


    /// <summary>
    /// Attacker stays null and damage stays zero until they are set.
    /// </summary>
    public AttackEventBuilder()
    {
    }

    public AttackEventBuilder SetAttacker(Entity attacker)
    {
        _attacker = attacker;
        return this;
    }

    public AttackEventBuilder SetTarget(Entity target)
    {
        _target = target;
        return this;
    }

    public AttackEventBuilder SetIgnoreEffect(bool ignoreEffect)
    {
        _ignoreEffect = ignoreEffect;
        return this;
    }

    public AttackEventBuilder SetDamageType(DamageType damageType)
    {
        _damageType = damageType;
        return this;
    }

    public AttackEventBuilder SetDamage(float damage)
    {
        _damage = damage;
        return this;
    }

    public AttackEventBuilder SetDirection(UnityEngine.Vector2 dir)
    {
        // Only the heading is kept. A zero vector stays zero, because Unity's normalized returns
        // zero for it.
        _direction = dir.normalized;
        return this;
    }

    public AttackEventBuilder SetStrength(float strength)
    {
        _strength = strength;
        return this;
    }

    public AttackEventBuilder SetPosition(UnityEngine.Vector2 position)
    {
        _position = position;
        return this;
    }

    public AttackEventBuilder SetKnockBackTime(float knockBackTime)
    {
        _knockBackTime = knockBackTime;
        return this;
    }

    public AttackEventBuilder SetIsCritical(bool isCritical)
    {
        _isCritical = isCritical;
        return this;
    }

    public AttackEventBuilder SetIsGroggyCritical(bool isGroggyCritical)
    {
        _isGroggyCritical = isGroggyCritical;
        return this;
    }

    public AttackEventBuilder SetIsForceKill(bool isForceKill)
    {
        _isForceKill = isForceKill;
        return this;
    }

    public AttackEventBuilder SetIgnoreText(bool ignoreText)
    {
        _ignoreText = ignoreText;
        return this;
    }

    public AttackEventBuilder CalculateCritical(LivingEntity livingEntity)
    {
        // Integer Random.Range excludes its upper bound, so it rolls 0 to 99. With a
        // CriticalPercent of 25, rolls 0 to 24 succeed, which is a 25% chance. A percent of 0
        // never crits, and 100 or more always does.
        _isCritical = UnityEngine.Random.Range(0, 100) < livingEntity.Stat.CriticalPercent.Value;

        return this;
    }

    public static void CalculateCritical(ref AttackEvent attackEvent, LivingEntity livingEntity, int modifier = 0)
    {
        // Same roll, but written onto an existing event with modifier added to the percent, so a
        // modifier of 10 on a percent of 25 gives a 35% chance.
        attackEvent.isCritical = UnityEngine.Random.Range(0, 100) < livingEntity.Stat.CriticalPercent.Value + modifier;
    }

    public AttackEvent Build()
    {
        // Each call creates a new event from the current fields, so later setter calls on the
        // builder do not change events already built.
        return new AttackEvent
        {
            attacker = _attacker,
            target = _target,
            damageType = _damageType,
            damage = _damage,
            direction = _direction,
            strength = _strength,
            position = _position,
            isCritical = _isCritical,
            isForceKill = _isForceKill,
            knockBackTime = _knockBackTime,
            ignoreEffect = _ignoreEffect,
            ignoreText = _ignoreText,
            isGroggyCritical = _isGroggyCritical,
        };
    }
}
