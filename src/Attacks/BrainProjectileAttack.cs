using UnityEngine;
namespace Attacks
{
    /// <summary>
    /// 되 투사체 스킬에 사용됩니다.
    /// </summary>
    public class BrainProjectileAttack : ProjectileAttack
    {
        //평균 속도
        Vector2 _nomalVelocity;

        //타겟 위치에 평균 속도로 예측한 이동량을 더한 공격 목표 위치
        Vector2 _jumpAttackPos;

        //애니메이션에서 ReadTargetBrain을 호출하는 트리거
        [SerializeField] ItemAnimationTrigger _readBrainTrigger;
        /// <summary>
        /// Fires at the predicted aim point, not along the passed direction, which is ignored. The
        /// target position is refreshed here first so the shot uses the latest prediction.
        /// </summary>
        void Shot(Vector2 direction, float damage, float knockBackTime)
        {
            ReadTargetBrain();
            
            BulletManager.Instance.CreateBullet(ProjectileSpawnPoint.position, _jumpAttackPos, Data.BulletType, Data.AttackScale, Data.AttackValue,
                new AttackEventBuilder(CurrentEntity, damage).SetKnockBackTime(knockBackTime).CalculateCritical(CurrentEntity).Build());
        }

        /// <summary>
        /// The animation trigger is wired at spawn, so the aim point can also be refreshed at a
        /// chosen animation frame before the shot.
        /// </summary>
        public override void OnSpawned()
        {
            base.OnSpawned();

            if (_readBrainTrigger != null)
            {
                _readBrainTrigger.Init(ReadTargetBrain);
            }
        }
        protected override void OnAttack(Vector2 direction)
        {
            // OnAttack refreshes the prediction, and Shot refreshes it again, so the running
            // average takes two samples per attack.
            ReadTargetBrain();

            Shot(direction, CurrentEntity.Stat.AttackDamage.Value, CurrentEntity.Stat.KnockBackTime.Value);

            FlipByAgent.WatchAttackDirection(direction);
        }

        //타겟의 이동을 예측해 공격 목표 위치와 공격 방향을 계산함
        protected void ReadTargetBrain()
        {
            //자기가 어디에 있는지
            Vector2 selfPos = transform.position;

            // This assumes a target exists. GetTargetVelocity checks for null, but this line reads
            // TargetEntity without a check.
            Vector2 target = SearchTarget.TargetEntity.CenterPos;

            //타겟의 현재 속도와 이전 평균 속도로 새 평균 속도를 계산한다.
            _nomalVelocity = GetTargetVelocity() / 2 + (_nomalVelocity / 2);
            // The offset is velocity times AttackValue, capped at AttackScale. For example, with a
            // velocity of (4,0), AttackValue 0.5 and AttackScale 1.5, the raw offset (2,0) is
            // clamped to (1.5,0).
            Vector2 addPoint = Vector2.ClampMagnitude(_nomalVelocity * Data.AttackValue, Data.AttackScale);

            //선언부 주석 참조
            _jumpAttackPos = target + addPoint;

            Vector2 attackDir = (_jumpAttackPos - selfPos).normalized;

            Debug.DrawLine(selfPos, _jumpAttackPos, Color.red, 5);

            NetworkDirection = attackDir;
        }
        /// <summary>
        /// Rigidbody2D is checked before NavMeshAgent. An entity with neither reports zero, so the
        /// shot aims at its current position.
        /// </summary>
        public Vector2 GetTargetVelocity()
        {
            // 타겟이 Null인지 체크
            if (SearchTarget.TargetEntity == null)
            {
                return Vector2.zero;
            }

            // 1. Rigidbody2D 확인
            if (SearchTarget.TargetEntity.TryGetComponent<Rigidbody2D>(out var rb2D))
            {
                return rb2D.linearVelocity;
            }

            // 2. NavMeshAgent 확인
            if (SearchTarget.TargetEntity.TryGetComponent<UnityEngine.AI.NavMeshAgent>(out var agent))
            {
                return agent.velocity;
            }

            // 둘 다 없으면 속도 없음
            return Vector2.zero;
        }
    }
}
