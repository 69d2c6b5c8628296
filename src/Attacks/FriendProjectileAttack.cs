/*
 * Shoots a bullet at the searched target on behalf of AttackFriend.Owner. Execute replaces the
 * given direction with the normalised spawn-point-to-target vector and hands it to the base
 * Attack; OnAttack then creates the bullet, crediting the owner as attacker while damage and
 * knock-back come from this entity's stats. The animation hooks add the StopMoveDuringAttack
 * condition on MonsterStateController at the attack frame and remove it when the animation ends or
 * is left; only EndAttackAniAction also ends the attack.
 */
using Attacks.Friends;
using Friends;
using Data;
using CyvaVan.Data;
using UnityEngine;

namespace Attacks
{
    /// <summary>
    /// 소형 몬스터(벌레류)의 공격 기능을 수행합니다.
    /// </summary>
    public class FriendProjectileAttack : Attack, IWithData<MonsterEntity>, IMonsterAttack
    {
        [SerializeField] protected Transform ProjectileSpawnPoint;

        protected Movements.FlipByAgent FlipByAgent;
        protected Movement Movement;

        /// <summary>
        /// Supplies the Owner credited as attacker and whose IsCritical flag is given to the
        /// bullet.
        /// </summary>
        protected AttackFriend AttackFriend;


        private MonsterStateController _monsterStateController;

        private MonsterEntity _data;

        protected override void Awake()
        {
            base.Awake();
            FlipByAgent = GetComponent<Movements.FlipByAgent>();
            Movement = GetComponent<Movement>();
            _monsterStateController = GetComponent<MonsterStateController>();
            AttackFriend = GetComponent<AttackFriend>();
        }

        public MonsterEntity Data
        {
            // Looked up from Database by this entity's data id on first access and cached.
            get => _data ?? (_data = Database.Search<MonsterEntity>(this.CurrentEntity.Data.Id));
            set => _data = value;
        }

        public bool IsAttacking
        {
            get => Status == AttackStatus.Attacking;
            // Setting false always yields Idle, whatever the previous status was.
            set => Status = value ? AttackStatus.Attacking : AttackStatus.Idle;
        }

        private void OnDrawGizmosSelected()
        {
            if (ProjectileSpawnPoint == null)
            {
                return;
            }

            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(ProjectileSpawnPoint.position, Data.AttackScale);
        }

        public override void Execute(Vector2 direction)
        {
            // z is zeroed before normalising so only the 2D direction is kept, e.g. target (3,4)
            // from spawn (0,0) gives (0.6,0.8).
            Vector3 targetPosition = SearchTarget.TargetEntity.Center.position;
            Vector3 dir = (targetPosition - ProjectileSpawnPoint.position);
            dir.z = 0;
            dir.Normalize();

            base.Execute(dir);

            FlipByAgent.WatchAttackDirection(dir);
        }

        /// <summary>
        /// CalculateCritical runs on this entity first, and SetIsCritical with the owner's flag
        /// comes after it in the builder chain; damage type is None.
        /// </summary>
        private void Execute(Vector2 direction, float damage, float knockBackTime)
        {
            BulletManager.Instance.CreateBullet(ProjectileSpawnPoint.position, GetTargetPos(direction), Data.BulletType,
                Data.AttackScale, Data.AttackValue,
                new AttackEventBuilder(AttackFriend.Owner, damage)
                    .SetTarget(SearchTarget.TargetEntity)
                    .SetKnockBackTime(knockBackTime)
                    .CalculateCritical(CurrentEntity)
                    .SetIsCritical(AttackFriend.Owner.IsCritical)
                    .SetDamageType(DamageType.None).Build());
        }

        /// <summary>
        /// Aim point is AttackScale + 0.5 units along direction from the spawn point, e.g.
        /// AttackScale 3 and direction (1,0) from (0,0) gives (3.5,0); subclasses may override it.
        /// </summary>
        protected virtual Vector2 GetTargetPos(Vector2 direction)
        {
            return ProjectileSpawnPoint.position + ((Vector3)direction * (Data.AttackScale + 0.5f));
        }

        protected override void OnAttack(Vector2 direction)
        {
            Execute(direction, CurrentEntity.Stat.AttackDamage.Value, CurrentEntity.Stat.KnockBackTime.Value);

            FlipByAgent.WatchAttackDirection(direction);
        }

        public void StartAttackAniAction()
        {
        }

        /// <summary>
        /// Releases the movement stop and ends the attack; QuitAttackAnimationState releases it
        /// without ending the attack.
        /// </summary>
        public void EndAttackAniAction()
        {
            _monsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
            OnAttackEnd();
        }

        public void ExecuteAttackAction()
        {
            _monsterStateController.AddStateCondition(MonsterState.StopMoveDuringAttack);
        }

        public void QuitAttackAnimationState()
        {
            _monsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
        }
    }
}
