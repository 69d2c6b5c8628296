/*
 * Moves a chaser to a standing slot on its target's horizontal line while spreading out from
 * nearby allies. Each update gathers colliders around it, drops its own and those belonging to
 * entities it can attack, and turns the rest into a separation push. It moves only while farther
 * than the chase range and allowed to move; otherwise it holds position and the animation flag
 * shows idle.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Pool;

namespace Movements {
[RequireComponent(typeof(RigidBodyMove))]
public class HorizontalChase : Chase
{
    protected override void ChaseUpdate()
    {
        if (SearchTarget.TargetEntity == null) {
            RigidBodyMove.SetDestination(transform.position);
            MovementAnimation?.OnMoveStateChanged(false);
            return;
        }
        var targetPosition = SearchTarget.TargetEntity.transform.position;
        
        var position = transform.position;
        var distanceToTarget = Vector2.Distance(position, targetPosition);

        var separationForce = Vector2.zero;

        using (ListPool<Collider2D>.Get(out var results))
        {
            Physics2D.OverlapCircle(position, SeparationRadius,new ContactFilter2D(), results);

            // 최대 20개까지만 허용. 넘는 건 제거
            while (results.Count > 20)
            {
                // Drops the last entries of the returned list, so which neighbours are ignored
                // depends on the query's order.
                results.RemoveAt(results.Count - 1);
            }
            
            using (ListPool<Collider2D>.Get(out var removeResults)) {
                // Colliders with no ChaseDictionary entry stay in the list and also push this
                // chaser away.
                foreach (var result in results) {
                    if (result.gameObject == gameObject) {
                        removeResults.Add(result);
                        continue;
                    };
                    if (ChaseDictionary.TryGetValue(result, out var chase)) {
                        // An attackable neighbour is removed so rivals don't push each other; a
                        // non-attackable one stays unless its Chase is this very component.
                        if (CurrentEntity.CanAttack(chase.CurrentEntity)) {
                            // 경쟁 대상 => 제거
                            removeResults.Add(result);
                        } else {
                            // 협동 대상 => 그대로 유지
                            if (this == chase) {
                                removeResults.Add(result);
                            }
                         }
                    }
                }

                foreach (var removeCollider in removeResults) {
                    results.Remove(removeCollider);
                }
            }

            foreach (var target in results)
            {
                var diff = (Vector2)position - (Vector2)target.transform.position;
                var distance = diff.magnitude;
                // Neighbours closer than 0.1 are skipped to avoid dividing by nearly zero; others
                // each add a unit vector scaled by 1/distance, so one at 0.5 pushes four times
                // harder than one at 2.
                if(distance < 0.1f)
                    continue;
                separationForce += diff.normalized / distance;
            }
            
            var canMove = distanceToTarget > SearchTarget.ChaseRange && CanMove;
            if (canMove)
            {
                // Slots sit 0.8 × ChaseRange to each side, inside the range, so arriving passes
                // the stop check. E.g. target (10,0), range 5: slots (6,0) and (14,0); from (0,0)
                // the left slot (6,0) is nearer.
                var leftCandidate = new Vector2(targetPosition.x - SearchTarget.ChaseRange * 0.8f, targetPosition.y);
                var rightCandidate = new Vector2(targetPosition.x + SearchTarget.ChaseRange * 0.8f, targetPosition.y);

                float leftDist = Vector2.Distance(position, leftCandidate);
                float rightDist = Vector2.Distance(position, rightCandidate);

                var destination = leftDist < rightDist ? leftCandidate : rightCandidate;

                if (results.Any())
                {
                    // 목적지 방향 벡터 계산
                    Vector2 desiredDir = (destination - (Vector2)position).normalized;

                    // 분리력에서 해당 방향의 성분 제거 (내적)
                    // perpendicular = separationForce - (separationForce의 desiredDir 방향 성분)
                    Vector2 perpendicularSeparation = Vector2.Perpendicular(desiredDir) * Vector2.Dot(separationForce, Vector2.Perpendicular(desiredDir));
                
                    // Only the separation component sideways to the travel direction is added,
                    // scaled by SeparationWeight, so crowding shifts the slot sideways without
                    // moving it along the approach.
                    Vector2 newDestination = destination + perpendicularSeparation * SeparationWeight;
                
                    RigidBodyMove.SetDestination(newDestination);
                }
                else
                {
                    RigidBodyMove.SetDestination(destination);
                }
            }
            else
            {
                var destination = transform.position;
                // 그냥 가만히 있기. 여러 이동이 동시에 적용되어서 덜덜떨림.
                RigidBodyMove.SetDestination(destination);
            }
            
            MovementAnimation?.OnMoveStateChanged(canMove);
        }
    }
}
}
