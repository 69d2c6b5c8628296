/*
 * Hits entities inside a circular sector centred on a start point. Entities from the EntityManager
 * range query are kept when their angle from the aim is within half the arc. Colliders crossed by
 * two linecasts along the arc's edges are added as well. The target set is cleared per call, so
 * each target is attacked at most once per swing. CenterPos defaults to the owning entity's center
 * and supplies the start point for the shorter overload.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Attacks
{
    /// <summary>
    /// 부채꼴 모양의 공격을 구현하는 클래스
    /// </summary>
    public class ArcAttack : Attack
    {
        /// <summary>
        /// 공격 범위 (반지름)
        /// </summary>
        [SerializeField] protected float range;

        /// <summary>
        /// 공격 각도 (도)
        /// </summary>
        [SerializeField] protected float arcAngle;

        [SerializeField] protected Vector3 curDir;

        /// <summary>
        /// Fixed ten-slot buffers for the two edge linecasts; hits beyond ten on one edge are not
        /// returned.
        /// </summary>
        protected readonly RaycastHit2D[] Results1 = new RaycastHit2D[10];
        protected readonly RaycastHit2D[] Results2 = new RaycastHit2D[10];
        /// <summary>
        /// Reused between calls and cleared at the start of each swing; the HashSet removes
        /// duplicates when an entity is found by both the range check and an edge ray.
        /// </summary>
        protected readonly HashSet<Entity> Targets = new();

        protected Transform CenterPos;

        protected virtual void OnDrawGizmosSelected()
        {
            if (CenterPos == null) return;
        }

        protected override void Awake()
        {
            // Subclasses may assign CenterPos first; only an unset one falls back to the entity
            // center.
            if (CenterPos == null)
            {
                CenterPos = CurrentEntity.Center;
            }

            base.Awake();
        }

        protected virtual Vector3 GetHitDir(Entity entity)
        {
            return (entity.transform.position - transform.position).normalized;
        }

        protected override void OnAttack(Vector2 direction)
        {
            GoArcAttack(direction, range, arcAngle);
        }

        public virtual void GoArcAttack(Vector2 direction, float range, float arcAngle)
        {
            GoArcAttack(direction, range, arcAngle, CenterPos.position);
        }

        public virtual void GoArcAttack(Vector2 direction, float range, float arcAngle, Vector2 startPos)
        {
            curDir = direction.normalized;
            var filter2D = new ContactFilter2D { layerMask = -0x40001, useLayerMask = true };
            var count1 = Physics2D.Linecast(startPos, startPos + (Vector2)GetInitialPos(curDir, range, arcAngle / 2f),
                filter2D,
                Results1);
            var count2 = Physics2D.Linecast(startPos, startPos + (Vector2)GetInitialPos(curDir, range, -arcAngle / 2f),
                filter2D,
                Results2);


            Targets.Clear();
            foreach (var entity in EntityManager.GetAttackTargetsInRange(CurrentEntity.AttackTargets, range, startPos))
            {
                if (entity != null && entity != CurrentEntity)
                {
                    var dir = (entity.CenterPos - startPos).normalized;
                    
                    // Half-angle test: with arcAngle 90 an entity 40° off the aim is kept and one
                    // at 50° is not; the absolute value makes the check symmetric on both sides.
                    if (Mathf.Abs(Vector2.SignedAngle(curDir, dir)) <= arcAngle / 2f)
                    {
                        Targets.Add(entity);
                    }
                }
            }
            
            // Edge-ray hits are added even if their center lies outside the angle test, so bodies
            // straddling the arc edge still count.
            for (var i = 0; i < count1; i++)
            {
                AddResultToTargets(Results1[i], Targets);
            }

            for (var i = 0; i < count2; i++)
            {
                AddResultToTargets(Results2[i], Targets);
            }
            
            foreach (var target in Targets)
            {
                // 자기 자신이 아닌 경우에만 공격
                if (target != CurrentEntity)
                {
                    AttackTarget(target);
                }
            }
        }

        protected void AddResultToTargets(RaycastHit2D hit, HashSet<Entity> targets)
        {
            var target = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(hit.collider);

            if (target != null && target != CurrentEntity)
            {
                targets.Add(target);
            }
        }

        /// <summary>
        /// Returns the offset at distance range along direction rotated by arcAngle degrees
        /// counter-clockwise; direction right, range 2 and arcAngle 30 give about (1.73, 1, 0).
        /// </summary>
        protected Vector3 GetInitialPos(Vector2 direction, float range, float arcAngle)
        {
            var angle = (Vector2.SignedAngle(Vector2.right, direction) + arcAngle) * Mathf.Deg2Rad;

            var curX = Mathf.Cos(angle) * range;
            var curY = Mathf.Sin(angle) * range;

            return new Vector3(curX, curY, 0);
        }
    }
}
