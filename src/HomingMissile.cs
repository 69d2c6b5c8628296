/*
 * A missile picks a reachable target when fired, turns toward it at a fixed rate for a limited
 * time after launch, and explodes on hit instead of dealing a plain attack.
 */
using System.Collections.Generic;
using UnityEngine;

public class HomingMissile : Bullet
{
    [SerializeField] private float _homingTime = 1;
    [SerializeField] private float _homingRotateSpeed = 1;
    
    private LivingEntity _target;
    
    private float _startTime;

    public override void Fire(Vector2 target)
    {
        base.Fire(target);
        _startTime = Time.time;
        if (attackEvent.attacker == null)
        {
            return;
        }

        float currentAngle = transform.eulerAngles.z;
        List<Entity> entities =
            MonoSingleton<EntityManager>.Instance.GetEntitiesByType(attackEvent.attacker.Data.AttackTargets);
        float minTriangleAngle = float.MaxValue;
        foreach (Entity entity in entities)
        {
            if (entity is LivingEntity livingEntity && !livingEntity.IsDead)
            {
                Vector3 dif = livingEntity.transform.position - transform.position;
                // A target qualifies only if the turn it needs fits within what the missile can
                // turn before covering the distance. At 4 units, Speed 8 and rotate speed 90, that
                // is 45 degrees. The smallest such budget, which is the nearest target, wins.
                float triangleAngle = dif.magnitude / Speed * _homingRotateSpeed;
                if (triangleAngle >= Mathf.Abs(Mathf.DeltaAngle(currentAngle, Mathf.Atan2(dif.y, dif.x) * Mathf.Rad2Deg)) 
                    && minTriangleAngle > triangleAngle)
                {
                    minTriangleAngle = triangleAngle;
                    _target = livingEntity;
                }
            }
        }
    }

    protected override void AttackThis(IDamageTaker target)
    {
        attackEvent.target = target as Entity;
        // The hit target is stored on the attack event, and the damage goes out through an
        // explosion at the missile's position.
        NetworkSingleton<ExplosionManager>.Instance.CreateExplosion(attackEvent, transform.position, 2, Color.red);
    }

    protected override void MoveAndCheck()
    {
        base.MoveAndCheck();
        if (_target == null)
        {
            return;
        }

        // After _homingTime seconds the missile keeps its last heading.
        if (_startTime + _homingTime < Time.time)
        {
            return;
        }

        Vector3 posDif = _target.transform.position - transform.position;
        float targetAngle = Mathf.Atan2(posDif.y, posDif.x) * Mathf.Rad2Deg;
        float currentAngle = Mathf.MoveTowardsAngle(transform.eulerAngles.z, targetAngle
            , _homingRotateSpeed * Time.deltaTime);
        transform.eulerAngles = new Vector3(0, 0, currentAngle);
    }
}
