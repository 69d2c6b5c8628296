/*
 * Makes a monster stomp-leap: it aims at the target's predicted position, shows a circular warning
 * and tweens straight to the landing point with no wind-up or recovery wait, then damages
 * everything around it. Execute sets the status and, on the server, starts the attack animation;
 * StartAttackAniAction launches ChargeCorutine. StopCharge ends the attack and restores movement.
 * The flight length is a serialized base time divided by the animation's attack speed multiplier.
 * One cancellation token source ties the running leap to StopCharge and to the component's
 * destruction.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Enemies;
using CyvaVan.Data;
using Movements;
using UnityEngine;

namespace Attacks
{
    public class MiniStomperAttack : Attack, IWithData<Data.MonsterEntity>, IMonsterAttack
    {
        [SerializeField] private float _chargeAttackSize;
        [SerializeField] private GameObject _attackEffect;
        /// <summary>
        /// Serialized so each prefab can set its own flight length; 1.666 is only the default.
        /// </summary>
        [SerializeField] private float _baseJumpAttackTime = 1.666f;
        
        private RigidBodyMove _rigidBodyMove;
        private Movement _movement;
        private FlipByAgent _flipByAgent;
        private Vector2 _jumpAttackPos;
        private EnemyAnimation _enemyAnimation;
        private System.Threading.CancellationTokenSource _attackCancellationTokenSource;
        private MonsterStateController _monsterStateController;
        
        
        /// <summary>
        /// At multiplier 2 the default base time gives a flight of 0.833 seconds.
        /// </summary>
        private float JumpAttackTime => _baseJumpAttackTime / _enemyAnimation.AttackSpeedMultiplier;
        
        Data.MonsterEntity _data;
        /// <summary>
        /// Looked up in the database by the entity's data id on first read and cached; the setter
        /// replaces the cached record.
        /// </summary>
        public Data.MonsterEntity Data { get => _data ??= Database.Search<Data.MonsterEntity>(CurrentEntity.Data.Id); set => _data = value; }

        protected override void Awake()
        {
            base.Awake();
            _monsterStateController = GetComponent<MonsterStateController>();
        }

        private void Start()
        {
            _enemyAnimation = GetComponent<EnemyAnimation>();
            _rigidBodyMove = GetComponent<RigidBodyMove>();
            _flipByAgent = GetComponent<FlipByAgent>();
            _movement = GetComponent<Movement>();
        }

        public override bool CanAttack()
        {
            if (CurrentEntity == null) return false;
            if (Status is AttackStatus.Attacking or AttackStatus.Stop) return false;
            // The cooldown must reach one attack interval: with AttackSpeed 0.5, CurCoolTime has
            // to be at least 2 seconds.
            if (CurCoolTime < 1 / CurrentEntity.Stat.AttackSpeed.Value) return false;
            return true;
        }
        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere((Vector2)transform.position, _chargeAttackSize);
        }

        protected override void OnDead(AttackEvent attackEvent)
        {
            base.OnDead(attackEvent);
            StopCharge();
        }

        public override void Execute(Vector2 direction)
        {
            // A running or stopped attack ignores new requests; StopCharge clears any leftover
            // leap before the status becomes Attacking.
            if (Status is AttackStatus.Attacking or AttackStatus.Stop) return;
            StopCharge();
            Status = AttackStatus.Attacking;
            OnAttack();
        }

        protected override void OnAttack(Vector2 direction)
        {
            OnStartAttack();

            if (Mirror.NetworkServer.active)
            {
                _enemyAnimation?.OnAttack();
            }
        }

        private void StopCharge()
        {
            // A stopped monster gets its destination set to where it stands, so the re-enabled
            // mover does not resume an old path.
            if (Status == AttackStatus.Stop)
                _rigidBodyMove.SetDestination(transform.position);
            _attackCancellationTokenSource?.Cancel();
            // Monsters without Movement never added the stop-move condition, so only others remove it.
            if (_movement != null)
                _monsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
            _rigidBodyMove.enabled = true;
            OnAttackEnd();
        }

        void ReadTargetBrain()
        {
            Vector2 monPos = transform.position;
            Vector2 targetPos = SearchTarget.TargetEntity.transform.position;
            // The prediction covers the whole flight because the leap starts at once. Example:
            // monster at (0,0), target at (3,0) moving (1,0), flight 1.666 gives (4.666,0), and
            // AttackScale 3 clamps it to (3,0).
            Vector2 movingPredict = GetTargetVelocity() * JumpAttackTime + targetPos;
            movingPredict = Vector2.ClampMagnitude(movingPredict - monPos, Data.AttackScale);
            _jumpAttackPos = movingPredict + monPos;

            var dir = (_jumpAttackPos - monPos).normalized;
            Debug.DrawLine(monPos, _jumpAttackPos, Color.red, 5);
            NetworkDirection = dir;
        }

        public Vector2 GetTargetVelocity()
        {
            // Uses the Rigidbody2D velocity first, else the NavMeshAgent velocity with z dropped,
            // else zero.
            if (SearchTarget.TargetEntity == null)
                return Vector2.zero;

            if (SearchTarget.TargetEntity.TryGetComponent<Rigidbody2D>(out var rigidBody))
                return rigidBody.linearVelocity;

            if (SearchTarget.TargetEntity.TryGetComponent<UnityEngine.AI.NavMeshAgent>(out var nma))
                return nma.velocity;

            return Vector2.zero;
        }

        private async UniTask ChargeCorutine()
        {
            if (SearchTarget.TargetEntity == null)
            {
                StopCharge();
                return;
            }
            ReadTargetBrain();
            _rigidBodyMove.SetDestination(transform.position);
            
            // The warning lasts exactly the flight time, so it ends as the monster lands.
            WarningRange range = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle,
                CurrentEntity.CenterPos,
                _jumpAttackPos,
                JumpAttackTime,
                _chargeAttackSize);
            NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(range);
            

            // No await comes before this check, so it only catches a monster that was already
            // stopped or a cancellation already requested.
            if(Status == AttackStatus.Stop || _attackCancellationTokenSource.IsCancellationRequested)
            {
                StopCharge();
                return;
            }
            _flipByAgent.WatchAttackDirection((_jumpAttackPos - (Vector2)transform.position).normalized);

            // The mover is disabled so that only the tween moves the transform during the flight.
            _rigidBodyMove.enabled = false;
            
            await transform.DOMove(_jumpAttackPos, JumpAttackTime , false).SetEase(Ease.Linear).WithCancellation(_attackCancellationTokenSource.Token);
            
            // Hits are gathered around the aimed landing point, using the same radius the gizmo
            // draws.
            var targets = EntityManager.GetAttackTargetsInRange(CurrentEntity.AttackTargets, _chargeAttackSize, _jumpAttackPos, 0.64f);
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_attackEffect, transform.position + Vector3.up * 0.4f, Vector2.zero);
            foreach (var target in targets)
                AttackTarget(target);

            StopCharge();
            _rigidBodyMove.enabled = true;
        }

        public void ExecuteAttackAction()
        {
            if (_movement == null) return;
            _monsterStateController.AddStateCondition(MonsterState.StopMoveDuringAttack);
        }
        public void StartAttackAniAction()
        {
            // Cancelling the old source stops an earlier leap. The new source is linked to
            // destroyCancellationToken, so destroying the component also cancels the leap.
            _attackCancellationTokenSource?.Cancel();
            _attackCancellationTokenSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            ChargeCorutine().Forget();
        }

        public void EndAttackAniAction()
        {
            
        }

        public void QuitAttackAnimationState()
        {
            _monsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
        }
    }
}
