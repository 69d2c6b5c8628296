/*
 * Carries one hit from attacker to target: damage and its type, where it lands, push direction and
 * strength, and flags for critical hits, forced kills and suppressed effects or text. The
 * parameterless constructor sets the baseline values. The two parameterized constructors chain to
 * it and overwrite only what they take, and the copy constructor duplicates an existing event
 * field by field.
 */
using System;
using Contents.Main.WheelSystem.Script.Weapons;
using UnityEngine;

[Serializable]
public class AttackEvent
{
    public Entity attacker;
    public Entity target;
    public DamageType damageType;
    public float damage;
    public Vector2 position;
    public Vector2 direction;
    public float strength;
    public bool isCritical;
    public bool isForceKill;
    public bool isProcessable = true;
    public bool isGroggyCritical;
    public float knockBackTime;
    /// <summary>
    /// Push vector, e.g. direction (1,0) with strength 5 gives (5,0); direction is not normalized
    /// here, so its length scales the push as well.
    /// </summary>
    public Vector2 Force => direction * strength;
    public bool ignoreEffect;
    public bool ignoreText;
    
    public AttackEvent()
    {
        attacker = null;
        target = null;
        damageType = DamageType.Melee;
        damage = 0;
        knockBackTime = 0.2f;
        direction = Vector2.zero;
        strength = 0f;
        position = Vector2.zero;
        isCritical = false;
        isForceKill = false;
        ignoreEffect = false;
        ignoreText = false;
        isGroggyCritical = false;
    }

    /// <summary>
    /// Attacker and target are copied as references, so the copy points at the same entity objects
    /// as the source event.
    /// </summary>
    public AttackEvent(AttackEvent attackEvent)
    {
        attacker = attackEvent.attacker;
        target = attackEvent.target;
        damageType = attackEvent.damageType;
        damage = attackEvent.damage;
        direction = attackEvent.direction;
        strength = attackEvent.strength;
        position = attackEvent.position;
        isCritical = attackEvent.isCritical;
        isForceKill = attackEvent.isForceKill;
        knockBackTime = attackEvent.knockBackTime;
        ignoreEffect = attackEvent.ignoreEffect;
        ignoreText = attackEvent.ignoreText;
        isGroggyCritical = attackEvent.isGroggyCritical;
    }
    
    /// <summary>
    /// Sets the damage type explicitly; every other field not passed keeps the value given by
    /// this().
    /// </summary>
    public AttackEvent(Entity attacker, float damage, DamageType damageType, Vector2 direction = default, Vector2 position = default, float strength = 0f) : this()
    {
        this.damageType = damageType;
        this.attacker = attacker;
        this.damage = damage;
        this.direction = direction;
        this.strength = strength;
        this.position = position;
        knockBackTime = 0.2f;
    }
    
    /// <summary>
    /// Without a damage type argument the event stays Melee, as set by this().
    /// </summary>
    public AttackEvent(Entity attacker, float damage, Vector2 direction = default, Vector2 position = default, float strength = 0f) : this()
    {
        this.attacker = attacker;
        this.damage = damage;
        this.direction = direction;
        this.strength = strength;
        this.position = position;
        isGroggyCritical = false;
        isCritical = false;
        knockBackTime = 0.2f;
    }
}
