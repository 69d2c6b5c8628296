/*
 * Flies a boomerang from the player's centre toward a target along a curved, spinning path. _timer
 * advances with attack speed and inverse time scale. animationCurve maps it to a blend between
 * Player.CenterPos and TargetPosition, and heightCurve adds an arc offset rotated by _dir. Each
 * frame, targets within the radius are hit once per listed pass. The hit list is cleared when
 * _timer reaches 1 so entities can be hit again, and the bullet ends at 2.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data.Weapons;
using CyvaVan.Data;
using UnityEngine;
using UnityEngine.Serialization;

public class Boomerang : Bullet
{
    [SerializeField] private AnimationCurve animationCurve;

    [SerializeField]
    private AnimationCurve heightCurve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));

    private Weapon _data;

    private Quaternion _dir;

    [SerializeField] private float attackRadius = 0.52f;
    private readonly List<IDamageTaker> _triggeredEntity = new List<IDamageTaker>();

    private float _timer = 0.2f;
    private float _rotateDir = 1;
    
    private float _height;
    private float _distance;

    private const string BoomerangID = "Item_Boomerang";

    protected override void Update()
    {
        // Log base 5 of distance + 1: distance 4 gives 1, distance 24 gives 2, scaling spin and
        // arc height.
        var distanceScale = Mathf.Log(_distance + 1, 5);
        transform.Rotate(0, 0, 360 * Time.deltaTime * 5 * distanceScale * _rotateDir, Space.Self);
        // With AttackSpeed 1 and inverse time scale 1, _timer goes from 0.2 to 2 in 0.9 seconds.
        float speed = Time.deltaTime * MonoSingleton<TimeManager>.Instance.InverseTimeScale * Player.Stat.AttackSpeed.Value * 2;
        _timer += speed;
        var progress = animationCurve.Evaluate(_timer);
        
        var arcOffset = _dir * new Vector3(0, heightCurve.Evaluate(_timer) * _height * distanceScale);
        var originPosition = transform.position;
        // Position is rebuilt from the player's current centre each frame, so the path follows the
        // player.
        transform.position = Vector3.Lerp(Player.CenterPos, TargetPosition, progress) + arcOffset;
        var entities = EntityManager.GetAttackTargetsInRange(Player.AttackTargets,
            attackRadius * transform.lossyScale.x,
            transform.position, 0.64f, false, false, false);
        foreach (var entity in entities)
        {
            var damageTakenEntity = entity as IDamageTaker;
            if (!_triggeredEntity.Contains(damageTakenEntity) && attackEvent.attacker.CanAttack(entity))
            {
                attackEvent.position = transform.position;
                // Direction is this frame's displacement of the boomerang.
                attackEvent.direction = transform.position - originPosition; 
                OnCollision(damageTakenEntity);
            }
        }
    }

    protected override void OnCollision(IDamageTaker other)
    {
        if (!IsCreatedBullet) return;

        var otherEntity = other as Entity;

        if (attackEvent.attacker == otherEntity)
        {
            return;
        }

        if (otherEntity == null)
        {
            return;
        }

        if (attackEvent.attacker == null)
        {
            // 생성자 없음
            return;
        }
        
        if(!attackEvent.attacker.CanAttack(otherEntity)) return;
        
        if (!attackEvent.attacker.isOwned) return;
                
        if (otherEntity is LivingEntity { IsDead: true })
        {
            return;
        }

        GameObject other_GameObject = otherEntity.gameObject;

        if (!other_GameObject)
        {
            return;
        }
        
        // Recorded before attacking, so an inactive entity is also not retried until the list is
        // cleared.
        _triggeredEntity.Add(other);

        if (other_GameObject.activeSelf)
        {
            AttackThis(other);
        }
        
        BulletHitTrigger();
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;

        Gizmos.DrawWireSphere(transform.position, attackRadius);
    }

    private void End()
    {
        DestroyBullet();
        // Clears the rotation accumulated by the spin in Update.
        transform.localRotation = Quaternion.identity;
    }
    
    public override void Fire(Vector2 target)
    {
        TargetPosition = target;
        
        // Starting at 0.2 begins both curves partway in.
        _timer = 0.2f;
        // Spin direction follows which way the player is facing.
        _rotateDir = Player.Watching.IsWatchingLeft ? -1f : 1f;
        _dir = Quaternion.LookRotation(TargetPosition - Player.CenterPos);
        _distance = Vector3.Distance(Player.CenterPos, TargetPosition);
        _triggeredEntity.Clear();
        ClearTarget().Forget();
        WaitAndEnd().Forget();
    }

    private async UniTask ClearTarget()
    {
        await UniTask.WaitUntil(() => _timer >= 1);
        _triggeredEntity.Clear();
    }

    private async UniTask WaitAndEnd()
    {
        await UniTask.WaitUntil(() => _timer >= 2);
        End();
    }
    
    public override void SetAttackEvent(AttackEvent attackEvent)
    {
        base.SetAttackEvent(attackEvent);
        // AttackArc 40 gives a base arc height of 0.5.
        _height = Player.Attack.AttackArc / 80;
    }
}
