/*
 * Chases the search target in a straight line with no neighbour avoidance. Each OnUpdate runs
 * Movement's update, then moves toward the target while it is outside ChaseRange and movement is
 * allowed, and otherwise stops in place.
 */
using UnityEngine;

namespace Movements
{
    [RequireComponent(typeof(RigidBodyMove))]
    public class ChaseWithoutSeparation : Movement
    {
        protected MonsterStateController MonsterStateController;

        public override bool CanMove
        {
            get
            {
                if (!MonsterStateController)
                    return base.CanMove;
                return MonsterStateController.CanMove;
            }
        }
        
        protected override void Awake()
        {
            MonsterStateController = GetComponent<MonsterStateController>();
            base.Awake();
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();
            ChaseUpdate();
        }
        
        /// <summary>
        /// Lets subclasses run Movement's update without ChaseUpdate.
        /// </summary>
        protected void BaseUpdate() => base.OnUpdate();

        protected virtual void ChaseUpdate()
        {
            // Unlike Chase, losing the target leaves the last destination and animation state
            // unchanged.
            if (SearchTarget.TargetEntity == null)
                return;
            
            var targetPosition = SearchTarget.TargetEntity.transform.position;
            var canMove = Vector2.Distance(transform.position, targetPosition) > SearchTarget.ChaseRange && 
                          CanMove;
            if (canMove)
                RigidBodyMove.SetDestination(targetPosition);
            else
                RigidBodyMove.SetDestination(transform.position);

            MovementAnimation?.OnMoveStateChanged(canMove);
        }
    }
}
