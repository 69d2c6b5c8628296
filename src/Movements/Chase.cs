/*
 * Steers a monster toward its search target while pushing it sideways away from nearby friendly
 * chasers. Awake registers each child collider in a static dictionary shared by all Chase
 * instances, and OnDestroy removes those entries, so the per-frame overlap query can map a hit
 * collider back to its Chase. Each OnUpdate runs the base Movement update first. ChaseUpdate then
 * picks a destination for RigidBodyMove and reports the moving state to the animation.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Movements
{
    [RequireComponent(typeof(RigidBodyMove))]
    public class Chase : Movement
    {
        [SerializeField] protected float SeparationRadius = 1f;
        [SerializeField] protected float SeparationWeight = 0.5f;
        
        /// <summary>
        /// Keyed by child collider. Dictionary.Add throws if the same collider is registered twice,
        /// so each collider must be added once and removed on destroy.
        /// </summary>
        protected static readonly Dictionary<Collider2D, Chase> ChaseDictionary = new();
        
        private MonsterStateController _monsterStateController;
        private Transform _transform;
        private readonly List<Collider2D> _colliders = new();

        private readonly ContactFilter2D _contactFilter;
        private readonly Collider2D[] _nearbyMonsters = new Collider2D[20];

        /// <summary>
        /// Defers to the MonsterStateController when one sits on the same object, and otherwise to
        /// Movement.
        /// </summary>
        public override bool CanMove
        {
            get
            {
                if (!_monsterStateController)
                    return base.CanMove;
                return _monsterStateController.CanMove;
            }
        }

        public Transform CachedTransform => _transform;

        protected override void Awake()
        {
            _transform = transform;
            _monsterStateController = GetComponent<MonsterStateController>();
            base.Awake();

            var colliders = GetComponentsInChildren<Collider2D>();
            foreach (var c in colliders)
            {
                // Colliders on this object itself are skipped, so only child colliders become
                // separation keys.
                if (c.gameObject == gameObject)
                    continue;
                
                var chase = c.GetComponentInParent<Chase>();
                if (chase)
                {
                    ChaseDictionary.Add(c, chase);
                    _colliders.Add(c);
                }
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            foreach (var c in _colliders)
                ChaseDictionary.Remove(c);
            
            _colliders.Clear();
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();
            ChaseUpdate();
        }
        
        /// <summary>
        /// Lets subclasses run Movement's update without the ChaseUpdate that this class adds in
        /// OnUpdate.
        /// </summary>
        protected void BaseUpdate() => base.OnUpdate();

        protected virtual void ChaseUpdate()
        {
            // With no target the monster is held in place and shown as idle.
            if (SearchTarget.TargetEntity == null)
            {
                RigidBodyMove.SetDestination(_transform.position);
                MovementAnimation?.OnMoveStateChanged(false);
                return;
            }
            
            var targetPosition = SearchTarget.TargetEntity.transform.position;
            var currentPosition = _transform.position;
            
            var distance = Vector2.Distance(currentPosition, targetPosition);
            var avoidanceVector = Vector2.zero;
            var hasNearbyMonsters = false;
            
            // Any hits beyond the 20-slot buffer are dropped.
            var hitCount = Physics2D.OverlapCircle(currentPosition, SeparationRadius, _contactFilter, _nearbyMonsters);
            for (var i = 0; i < hitCount; i++)
            {
                var monsterCollider = _nearbyMonsters[i];
                if (ChaseDictionary.TryGetValue(monsterCollider, out var monsterChase))
                {
                    if (this == monsterChase)
                        continue;
                    // Entities this one can attack are not avoided, so only allies repel each
                    // other.
                    if (CurrentEntity.CanAttack(monsterChase.CurrentEntity))
                        continue;

                    var diff = (Vector2)currentPosition - (Vector2)monsterChase.CachedTransform.position;
                    var magnitude = diff.magnitude;
                    // Near-coincident neighbours are skipped, which also keeps the division below
                    // from growing without bound.
                    if (magnitude < 0.1f)
                        continue;
                    
                    // Each neighbour adds a unit push scaled by 1/distance. A neighbour 0.5 units
                    // to the right adds (-2, 0), and one 0.25 away adds (-4, 0).
                    avoidanceVector += diff.normalized / magnitude;
                    hasNearbyMonsters = true;
                }
            }

            // Separation 처리
            if (distance > SearchTarget.ChaseRange && CanMove)
            {
                var toTarget = ((Vector2)targetPosition - (Vector2)currentPosition).normalized;

                if (hasNearbyMonsters)
                {
                    // 수직 방향을 구해주기
                    var perpendicular = Vector2.Perpendicular(toTarget);
                    // Keeps only the sideways part of the push, so the monster spreads around the
                    // target rather than backing off. For example, toTarget (1,0) gives
                    // perpendicular (0,1), and avoidance (-2,1) projects to (0,1); with weight 0.5
                    // the destination shifts 0.5 up.
                    var rotationalComponent = perpendicular * Vector2.Dot(avoidanceVector, perpendicular);
                    
                    var adjustedTarget = (Vector2)targetPosition + rotationalComponent * SeparationWeight;
                    RigidBodyMove.SetDestination(adjustedTarget);
                }
                else
                {
                    RigidBodyMove.SetDestination(targetPosition);
                }
            }
            else
            {
                // Inside ChaseRange, or when movement is blocked, the monster stops where it is.
                RigidBodyMove.SetDestination(_transform.position);
            }
        
            // Uses the same condition as the move branch, so the animation shows movement exactly
            // when a destination away from the monster was set.
            MovementAnimation?.OnMoveStateChanged(distance > SearchTarget.ChaseRange && CanMove);
        }
    }
}
