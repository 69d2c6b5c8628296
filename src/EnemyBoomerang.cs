/*
 * A thrown weapon spins along an arc from its attacker toward a point beyond the aim and hits each
 * target at most once per throw. Fire sets the end point, arc direction, spin direction and
 * distance, clears the hit list, and waits for the shared _timer to reach 2 before destroying the
 * bullet. Update advances that timer from the attacker's attack speed and places the bullet from
 * the attacker's current center and the curves. On the server it also tests every entity in range
 * through OnCollision.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data.Weapons;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class EnemyBoomerang : Bullet
{
    [SerializeField] private AnimationCurve animationCurve;

    [SerializeField] private AnimationCurve heightCurve = new(new Keyframe(0, 0), new Keyframe(1, 1));

    [SerializeField] private float attackRadius = 0.52f;

    private readonly List<IDamageTaker> _triggeredEntity = new();
    private Weapon _data;
    private float _timer = 0.2f;
    private Quaternion _dir;
    [SerializeField] private float _height;
    private float _rotateDir = 1;

    private float _distance;

    private const string BoomerangID = "Item_Boomerang";
    private readonly LazyAddressable<GameObject> _grassHit = new("GrassHit");

    protected override void Update()
    {
        // Spin speed and arc height scale with the throw length as log base 5 of (distance + 0.5).
        // A distance of 4.5 gives 1, which is a spin of 1800 degrees per second.
        float distanceScale = MathF.Log(_distance + 0.5f, 5);
        transform.Rotate(0, 0, 360 * Time.deltaTime * 5 * distanceScale * _rotateDir,Space.World);
        
        LivingEntity attacker = attackEvent.attacker as LivingEntity;
        if (attacker == null)
        {
            return;
        }
        // The timer runs at twice the attacker's attack speed, corrected by the time manager's
        // inverse scale. At attack speed 1 it reaches 2, ending the throw, after about one second.
        float dt = (Time.deltaTime * MonoSingleton<TimeManager>.Instance.InverseTimeScale * attacker.Stat.AttackSpeed.Value) * 2f;
        
        _timer += dt;

        float progress = animationCurve.Evaluate(_timer);
        Vector3 arcOffset = _dir * new Vector3(0, heightCurve.Evaluate(_timer) * _height * distanceScale , 0);
        Vector3 prevPosition = transform.position;
        // The start point is the attacker's current center, so the path follows the attacker as it
        // moves.
        transform.position = Vector3.Lerp(attacker.CenterPos, TargetPosition, progress) + arcOffset;
        //플레이어, 적 감지
        List<Entity> entities =
            EntityManager.GetAttackTargetsInRange(attacker.AttackTargets,
                attackRadius * transform.lossyScale.x, transform.position, 0.64f, false, false, false);

        foreach (Entity value in entities)
        {
            // Hit tests run only on the server; clients leave the loop at the first entity.
            if (!NetworkServer.active)
            {
                return;
            }

            if (value is not IDamageTaker damageTaker || _triggeredEntity.Contains(damageTaker)
             || !attackEvent.attacker.CanAttack(value))
            {
                continue;
            }

            attackEvent.position = transform.position;
            attackEvent.direction = transform.position - prevPosition;
            OnCollision(damageTaker);
        }
    }

    protected override void OnCollision(IDamageTaker other)
    {
        if (!IsCreatedBullet)
        {
            return;
        }
        Entity that = other as Entity;
        if (attackEvent.attacker == that)
        {
            return;
        }

        if (that == null)
        {
            return;
        }
        
        if (attackEvent.attacker == null)
        {
            return;
        }
        
        if (!attackEvent.attacker.CanAttack(that))
        {
            return;
        }
        
        if (that is LivingEntity {IsDead: true})
        {
            return;
        }
        
        GameObject target = that.gameObject;
        if (!target)
        {
            return;
        }

        
        // The target is recorded before damage, so later frames of the same throw skip it.
        _triggeredEntity.Add(other);
        if (target.activeSelf)
        {
            AttackThis(other);
        }

        Life--;
        BulletHitTrigger();

        if (Life <= 0)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_grassHit.Value, transform.position,
                Quaternion.identity);

            DestroyBullet();
        }
    }

    protected override void AttackThis(IDamageTaker target)
    {
        // Every boomerang hit sets strength to 2 and knockBackTime to 0.2 before the base attack.
        attackEvent.strength = 2f;
        attackEvent.knockBackTime = 0.2f;
        base.AttackThis(target);
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, attackRadius);
    }

    private void End()
    {
        DestroyBullet();
        transform.localRotation = Quaternion.identity;
    }

    public override void Fire(Vector2 target)
    {
        if (attackEvent.attacker == null)
        {
            return;
        }
        
        Vector2 posDif = target - attackEvent.attacker.CenterPos;
        posDif.Normalize();
        // The end point lies one unit past the aimed point along the throw. If the aim equals the
        // attacker's center, Normalize leaves a zero vector and the end point is the aim itself.
        TargetPosition = target + posDif * 1;
        _timer = 0;
        // The spin is +1 (counterclockwise) when the target is left of the attacker.
        _rotateDir = target.x < attackEvent.attacker.CenterPos.x ? 1 : -1;

        LivingEntity attacker = attackEvent.attacker as LivingEntity;
        _dir = Quaternion.LookRotation(TargetPosition - attacker.CenterPos);
        _distance = Vector3.Distance(attacker.CenterPos, TargetPosition);
        _triggeredEntity.Clear();
            
        WaitAndEnd().Forget();
    }

    private async UniTask ClearTarget()
    {
        await UniTask.WaitUntil(() => _timer >= 1f);
        _triggeredEntity.Clear();
    }

    

    private async UniTask WaitAndEnd()
    {
        await UniTask.WaitUntil(() => _timer >= 2);
        End();
    }
}
