/*
 * Controls a friend entity bound to a player owner. It accepts only damage it deals to itself,
 * loses one HP every damageInterval seconds on the server, and is killed when its owner dies.
 * SetOwner runs on the server, subscribes to the owner's death and mirrors the owner to clients,
 * where the HP bar is tinted. While the state controller allows attacking, the server steers it
 * toward a random point near the owner, bending the heading away from world-bound vertices and
 * edges, or back toward the origin when outside the bounds.
 */
using Mirror;
using UnityEngine;

namespace Friends
{
    [RequireComponent(typeof(SearchTarget))]
    [RequireComponent(typeof(RigidBodyMove))]
    [RequireComponent(typeof(MonsterStateController))]
    [RequireComponent(typeof(IMovementAnimation))]
    public class Friend : LivingEntityComponent
    {
        public Player Owner { get; private set; }

        [Header("Friend Settings")]
        [SerializeField] private float damageInterval = 1f;
        [SerializeField] private float patrolTime = 4f;
        [SerializeField] private float minFollowDistance = 1.55f;
        [SerializeField] private float vertexAvoidanceDistance = 2.5f;
        [SerializeField] private float barrierAvoidanceDistance = 2f;
        [SerializeField] private float patrolRange = 5f;

        protected RigidBodyMove Movement;
        protected SearchTarget SearchTarget;
        private float _damageTimer;

        protected IMovementAnimation MovementAnimation;
        protected MonsterStateController MonsterStateController;

        private float _patrolStartTime;
        private Vector3 _patrolTarget = Vector2.zero;

        protected virtual void Start()
        {
            MovementAnimation = GetComponent<IMovementAnimation>();
            MonsterStateController = GetComponent<MonsterStateController>();
            Movement = GetComponent<RigidBodyMove>();
            SearchTarget = GetComponent<SearchTarget>();
            
            // Any hit whose attacker is not this entity is zeroed and marked unprocessable, so the
            // self-damage tick is the only damage that gets through.
            CurrentEntity.TakeDamagePreProcessor.AddPreProcessor(BlockExternalDamage);
        }

        protected override void OnDestroy()
        {
            if (Owner != null)
            {
                // Unsubscribes so a destroyed friend is no longer called back when its owner dies.
                Owner.OnServerDeadEvent -= OnOwnerDead;
            }
        }

        private void BlockExternalDamage(AttackEvent e)
        {
            if (e.attacker != CurrentEntity)
            {
                e.isProcessable = false;
                e.damage = 0;
            }
        }
        
        [Server]
        public void SetOwner(Player owner)
        {
            Owner = owner;
            owner.OnServerDeadEvent += OnOwnerDead;
            RpcSetOwner(owner);
        }

        private void OnOwnerDead(AttackEvent attackEvent)
        {
            // Unity's bool check skips the kill if this component has already been destroyed when
            // the owner's event fires.
            if (this)
            {
                CurrentEntity.Kill();
            }
        }
        
        [ClientRpc]
        private void RpcSetOwner(Player owner)
        {
            Owner = owner;
            // Green for the local player's friends, light grey for other players' friends.
            Color color = owner.isLocalPlayer ? new Color32(0x55, 0xCD, 0x20, 0xFF) : new Color32(0xe9, 0xe9, 0xe9, 0xFF);
            
            if (!CurrentEntity.IsShowHpBar) return;
            if (CurrentEntity.HpSlider == null) return;
            
            CurrentEntity.HpSlider._hpSlider.UseTeamColor = false;
            CurrentEntity.HpSlider._hpSlider.SetHpBarColor(color);
        }

        private void Update()
        {
            // Movement uses the same CanAttack gate that the attack loop waits on.
            if (MonsterStateController.CanAttack)
            {
                UpdateMovement();
            }

            if (NetworkServer.active && !CurrentEntity.IsDead)
            {
                ApplySelfDamageOverTime();
            }
        }

        private void ApplySelfDamageOverTime()
        {
            _damageTimer += Time.deltaTime;
            if (_damageTimer < damageInterval) return;

            CurrentEntity.TakeDamage(new AttackEventBuilder(CurrentEntity, 1).SetKnockBackTime(0).Build());
            // Subtracting the interval keeps the leftover time: with interval 1 and a timer of 1.3
            // the next tick starts from 0.3, so ticks don't drift.
            _damageTimer -= damageInterval;
        }

        private void UpdateMovement()
        {
            if (!isServer || Owner == null) return;

            UpdatePatrolTarget();

            // With the default minFollowDistance of 1.55, a patrol target 1.2 units away means
            // standing still.
            var shouldMove = Vector2.Distance(transform.position, _patrolTarget) > minFollowDistance;

            if (shouldMove)
            {
                var moveDirection = CalculateMoveDirection();
                Movement.SetDestination(transform.position + moveDirection);
            }
            else
            {
                Movement.SetDestination(transform.position);
                // Zeroing the start time makes the next UpdatePatrolTarget pick a new point once
                // Time.time exceeds patrolTime.
                _patrolStartTime = 0f;
            }

            MovementAnimation?.OnMoveStateChanged(shouldMove);
        }

        private void UpdatePatrolTarget()
        {
            if (Time.time - _patrolStartTime > patrolTime)
            {
                // New point within patrolRange of the owner, within 5 units by default, refreshed
                // every patrolTime seconds.
                _patrolTarget = (Vector2)Owner.transform.position + Random.insideUnitCircle * patrolRange;
                _patrolStartTime = Time.time;
            }
        }

        private Vector3 CalculateMoveDirection()
        {
            Vector3 direction = _patrolTarget - transform.position;

            Debug.DrawLine(transform.position, transform.position + direction, Color.green);

            var closestVertex = WorldBound.FindClosestVertexPoint(transform.position);
            // Near a bound vertex the heading becomes a straight push away from it, and edge
            // avoidance is skipped.
            if (Vector2.Distance(closestVertex, transform.position) < vertexAvoidanceDistance)
            {
                direction = ((Vector2)transform.position - closestVertex).normalized;
            }
            else
            {
                AvoidBarriers(ref direction);
            }

            // Being outside the bounds overrides everything and heads toward the world origin.
            if (!WorldBound.IsIn(transform.position))
            {
                direction = (Vector3.zero - transform.position).normalized;
            }

            return direction.normalized;
        }

        private void AvoidBarriers(ref Vector3 direction)
        {
            var closestPoint = WorldBound.FindClosestEdgePoint(transform.position);
            if (Vector2.Distance(closestPoint, transform.position) >= barrierAvoidanceDistance) return;

            var avoidanceVector = (closestPoint - (Vector2)transform.position).normalized;
            // Only when heading toward the edge, the axis facing it most is zeroed: an edge
            // direction (1, 0.2) zeroes x, leaving motion along the wall.
            if (Vector3.Dot(direction, avoidanceVector) > 0)
            {
                if (Mathf.Abs(avoidanceVector.x) > Mathf.Abs(avoidanceVector.y))
                {
                    direction.x = 0;
                }
                else
                {
                    direction.y = 0;
                }

                // If almost no motion is left after zeroing, forcing a new patrol point keeps the
                // friend from pressing against the wall.
                if (direction.magnitude < 0.1f)
                {
                    _patrolStartTime = 0f;
                }
            }
        }
    }
}
