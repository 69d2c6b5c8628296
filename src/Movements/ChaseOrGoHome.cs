/*
 * Extends Chase with a go-home mode. While _isGoHome is set, the monster walks to the nearest edge
 * of the world bounds instead of chasing, and it is killed on arrival.
 */
using UnityEngine;

namespace Movements
{
    public class ChaseOrGoHome : Chase
    {
        public bool _isGoHome;

        protected override void OnUpdate()
        {
            // BaseUpdate runs Movement's update directly and skips Chase.OnUpdate, so ChaseUpdate
            // neither runs twice nor runs during go-home.
            BaseUpdate();
            if (_isGoHome == false)
                ChaseUpdate();
            else
                GoHomeUpdate();
        }

        public override void OnSpawned()
        {
            base.OnSpawned();
            // Reset on spawn so a reused monster starts out chasing again.
            _isGoHome = false;
        }

        protected virtual void GoHomeUpdate()
        {
            // The destination and the kill are decided only on the server.
            if (!isServer)
                return;
            
            if (CanMove == false)
            {
                RigidBodyMove.SetDestination(transform.position);
                MovementAnimation.OnMoveStateChanged(CanMove);
                return;
            }

            RigidBodyMove.SetDestination(FindClosestPositionToForest());
            // Within 0.1 units of the edge point the monster counts as home and is killed.
            if (RigidBodyMove.remainingDistance <= 0.1f)
            {
                MovementAnimation.OnMoveStateChanged(false);
                CurrentEntity.Kill();
            }
        }
        
        /// <summary>
        /// Measures the squared distance from the position to each of the four bound edges and
        /// returns the point on the nearest edge, with the other coordinate clamped into the
        /// bounds. For example, with bounds (0,0)-(10,10) and position (2,5), the x edges give 4
        /// and 64 and the y edges give 25 each, so the result is (0,5). Ties keep the earlier edge,
        /// and x edges are checked first.
        /// </summary>
        private Vector2 FindClosestPositionToForest()
        {
            var forestBound = WorldBound.Collider2D.bounds;
            var closestPoint = (Vector2)transform.position;
            var minDistance = float.MaxValue;

            var posX = new[]
            {
                forestBound.min.x,
                forestBound.max.x
            };
            
            var posY = new[]
            {
                forestBound.min.y,
                forestBound.max.y
            };

            foreach (var x in posX)
            {
                var distance = (x - transform.position.x) * (x - transform.position.x);
                if (!(distance < minDistance))
                    continue;

                minDistance = distance;
                closestPoint = new Vector2(x, Mathf.Clamp(transform.position.y, forestBound.min.y, forestBound.max.y));
            }
            
            foreach (var y in posY)
            {
                var distance = (y - transform.position.y) * (y - transform.position.y);
                if (!(distance < minDistance))
                    continue;

                minDistance = distance;
                closestPoint = new Vector2(Mathf.Clamp(transform.position.x, forestBound.min.x, forestBound.max.x), y);
            }

            return closestPoint;
        }
    }
}
