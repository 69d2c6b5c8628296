/*
 * Makes a monster leap to where its current target is predicted to be and damages everything
 * around the landing point. Execute checks and sets the attack status and, on the server, starts
 * the attack animation; StartAttackAniAction then launches ChargeCorutine. ChargeCorutine aims
 * through ReadTargetBrain, shows a circular warning, waits a wind-up, tweens the transform to the
 * landing point, hits targets, waits a recovery and finishes with StopCharge. All three phase
 * lengths shrink with the animation's attack speed multiplier. One cancellation token source ties
 * the running leap to StopCharge and to the component's destruction.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Enemies;
using CyvaVan.Data;
using Movements;
using UnityEngine;

namespace Attacks
{
    public class JumpAttack : Attack, IWithData<Data.MonsterEntity>, IMonsterAttack
    {
        [SerializeField] private float _chargeAttackSize;
        [SerializeField] private GameObject _attackEffect;
        
        private RigidBodyMove _rigidBodyMove;
        private Movement _movement;
        private FlipByAgent _flipByAgent;
        private Vector2 _jumpAttackPos;
        private EnemyAnimation _enemyAnimation;
        private System.Threading.CancellationTokenSource _attackCancellationTokenSource;
        private MonsterStateController _monsterStateController;
        
        /// <summary>
        /// Base phase lengths in seconds at multiplier 1: 0.4 wind-up and 0.616 recovery, so the
        /// 1.666 total leaves 0.65 for the flight.
        /// </summary>
        private readonly float _baseJumpAttackTime = 1.666f;
        private readonly float _baseStartDeleyTime = 0.4f;
        private readonly float _baseEndDeleyTime = 0.616f;

        /// <summary>
        /// Dividing by the multiplier scales every phase equally; at multiplier 2 the total is
        /// 0.833, the wind-up 0.2, the recovery 0.308 and the flight 0.325.
        /// </summary>
        private float JumpAttackTime => _baseJumpAttackTime / _enemyAnimation.AttackSpeedMultiplier;
        private float StartDeleyTime => _baseStartDeleyTime / _enemyAnimation.AttackSpeedMultiplier;
        private float EndDeleyTime => _baseEndDeleyTime / _enemyAnimation.AttackSpeedMultiplier;
        
        
        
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
            // A running or stopped attack ignores new requests; StopCharge then cancels any
            // leftover leap and restores movement before the status becomes Attacking.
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
            // A stopped monster gets its destination set to where it stands, so the mover does not
            // resume an old path when it is re-enabled below.
            if (Status == AttackStatus.Stop)
                _rigidBodyMove.SetDestination(transform.position);
            // Cancelling ends whichever delay or tween ChargeCorutine is awaiting.
            _attackCancellationTokenSource?.Cancel();
            if (_movement != null)
                _monsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
            _rigidBodyMove.enabled = true;
            OnAttackEnd();
        }

        void ReadTargetBrain()
        {
            Vector2 monPos = transform.position;
            Vector2 targetPos = SearchTarget.TargetEntity.transform.position;
            // Predicts the target's position at landing time (total minus recovery) and clamps the
            // offset to Data.AttackScale. Example at multiplier 1: monster at (0,0), target at
            // (3,0) moving (2,0) gives (3,0)+(2,0)*1.05=(5.1,0), and AttackScale 4 turns the
            // landing point into (4,0).
            Vector2 movingPredict = GetTargetVelocity() * (JumpAttackTime - EndDeleyTime) + targetPos;
            movingPredict = Vector2.ClampMagnitude(movingPredict - monPos, Data.AttackScale);
            _jumpAttackPos = movingPredict + monPos;

            var dir = (_jumpAttackPos - monPos).normalized;
            Debug.DrawLine(monPos, _jumpAttackPos, Color.red, 5);
            NetworkDirection = dir;
        }

        public Vector2 GetTargetVelocity()
        {
            // Uses the Rigidbody2D velocity first, else the NavMeshAgent velocity with z dropped,
            // else zero, so the monster aims straight at targets with neither component.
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
            // With no target there is nothing to aim at, so the attack ends at once.
            if (SearchTarget.TargetEntity == null)
            {
                StopCharge();
                return;
            }
            ReadTargetBrain();
            // Holding the destination at the current spot keeps the mover from walking during the
            // wind-up.
            _rigidBodyMove.SetDestination(transform.position);

            // The warning lasts total minus recovery, which equals wind-up plus flight, so it ends
            // as the monster lands.
            WarningRange range = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(
                WarningType.Circle,
                CurrentEntity.CenterPos,
                _jumpAttackPos,
                JumpAttackTime - EndDeleyTime,
                _chargeAttackSize);
            NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(range);
            
            await UniTask.Delay(System.TimeSpan.FromSeconds(StartDeleyTime), cancellationToken: _attackCancellationTokenSource.Token);

            // Checked again after the wind-up so a monster stopped in the meantime does not leap.
            if (Status == AttackStatus.Stop || _attackCancellationTokenSource.IsCancellationRequested)
            {
                StopCharge();
                return;
            }
            _flipByAgent.WatchAttackDirection((_jumpAttackPos - (Vector2)transform.position).normalized);

            // The mover is disabled so that only the tween moves the transform during the flight.
            _rigidBodyMove.enabled = false;
            
            var moveTime = JumpAttackTime - StartDeleyTime - EndDeleyTime;
            await transform.DOMove(_jumpAttackPos, moveTime , false).SetEase(Ease.Linear).WithCancellation(_attackCancellationTokenSource.Token);

            // Hits are gathered around the aimed landing point, using the same radius the gizmo
            // draws.
            var targets = EntityManager.GetAttackTargetsInRange(CurrentEntity.AttackTargets, _chargeAttackSize, _jumpAttackPos, 0.64f);
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_attackEffect, transform.position + Vector3.up * 0.4f, Vector2.zero);
            foreach (var target in targets)
                AttackTarget(target);

            await UniTask.Delay(System.TimeSpan.FromSeconds(EndDeleyTime), cancellationToken: _attackCancellationTokenSource.Token);
            
            StopCharge();
            _rigidBodyMove.enabled = true;
        }

        public void ExecuteAttackAction()
        {
            // Monsters without a Movement component skip the stop-move condition, which matches
            // StopCharge removing it only for monsters that have one.
            if (_movement == null) return;
            _monsterStateController.AddStateCondition(MonsterState.StopMoveDuringAttack);
        }
        public void StartAttackAniAction()
        {
            // Cancelling the old source stops a leap still in progress. The new source is linked
            // to destroyCancellationToken, so destroying the component also cancels the leap.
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
