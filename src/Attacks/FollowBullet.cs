/*
 * Homing bullet: after Fire, a LivingEntity target from the attack event is tracked, and each
 * physics step the bullet's right axis turns toward a predicted position built from the target's
 * velocity, estimated by how far it moved since the last step.
 */
using UnityEngine;

namespace Attacks
{
    public class FollowBullet : Bullet
    {
        /// <summary>
        /// Cleared when the target is destroyed, inactive or dead; the bullet then keeps flying
        /// along its current right axis.
        /// </summary>
        private LivingEntity _target;
        private Vector2 _targetVelocity;
        [SerializeField]
        private float turnSpeed = 5f; // 회전 속도 (높을수록 빠르게 방향 전환)

        private Vector2 _previousTargetPosition;

        public override void Fire(Vector2 target)
        {
            base.Fire(target);
            
            if (attackEvent.target is not LivingEntity livingEntity)
            {
                return;
            }

            _target = livingEntity;
        }
        private void FixedUpdate()
        {
            FollowTarget();
        }

        private void FollowTarget()
        {
            attackEvent.direction = transform.right;
            if (_target == null || !_target.gameObject.activeSelf || _target.IsDead)
            {
                _target = null;
                return;
            }

            Vector2 currentTargetPos = _target.Collider2D.bounds.center;
            // Estimated from movement since the previous step, e.g. 0.1 units over a 0.02 s step
            // gives 5 units per second.
            _targetVelocity = (currentTargetPos - _previousTargetPosition) / Time.deltaTime;
            _previousTargetPosition = currentTargetPos;

            Vector2 predictedPosition = GetPredictedPosition();

            // When the prediction lies nearer the bullet than the target itself, the bullet aims
            // straight at the current position instead.
            if (Vector2.Distance(predictedPosition, transform.position) < Vector2.Distance(currentTargetPos, transform.position))
            {
                transform.right = (currentTargetPos - (Vector2)transform.position).normalized;
                transform.right = transform.right;
                return;
            }

            Vector2 targetDir = predictedPosition - (Vector2)transform.position;

            // Otherwise it blends toward the predicted direction by turnSpeed times deltaTime,
            // e.g. 5 × 0.02 = 0.1 of the way per step.
            transform.right = Vector2.Lerp(transform.right, targetDir.normalized, turnSpeed * Time.deltaTime);
            transform.right = transform.right;
        }

        private Vector2 GetPredictedPosition()
        {
            Vector2 targetPos = _target.Collider2D.bounds.center;
            // Lead time is distance divided by bullet speed, e.g. 10 units at Speed 20 predicts
            // 0.5 s ahead.
            float predictionTime = Vector2.Distance(targetPos, transform.position) / Speed;
            return targetPos + _targetVelocity * predictionTime;
        }
    }
}
