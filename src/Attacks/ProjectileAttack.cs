/*
 * Fires a bullet from a spawn point toward the monster's current target. Awake caches the sibling
 * components and seeds BulletType from the monster's database entry, and OnDespawned resets it
 * from the same entry. Execute works out the aim from the spawn point to the target and hands it
 * to the base attack. The OnAttack hook builds the bullet from the entity's current stats.
 * Animation callbacks add and remove the StopMoveDuringAttack condition, and EndAttackAniAction
 * also closes the attack.
 */
using Data;
using CyvaVan.Data;
using Movements;
using UnityEngine;

namespace Attacks
{
    public class ProjectileAttack : Attack, IWithData<MonsterEntity>, IMonsterAttack
    {
        /// <summary>
        /// Serves as the bullet origin, the start point of the aim vector in Execute and the centre
        /// of the selection gizmo.
        /// </summary>
        [SerializeField] protected Transform ProjectileSpawnPoint;
        protected FlipByAgent FlipByAgent;
        protected Movement Movement;
        private MonsterStateController _monsterStateController;
        public BulletType BulletType { get; set; }

        protected override void Awake()
        {
            base.Awake();
            FlipByAgent = GetComponent<FlipByAgent>();
            Movement = GetComponent<Movement>();
            _monsterStateController = GetComponent<MonsterStateController>();
            // Reading Data here triggers the lazy database lookup, so CurrentEntity must already
            // be usable once base.Awake has run.
            BulletType = Data.BulletType;
        }

        public override void OnDespawned()
        {
            base.OnDespawned();
            // Restores the data-defined bullet type, so a value assigned through the public setter
            // lasts only until despawn.
            BulletType = Data.BulletType;
        }

        private MonsterEntity _data;

        public MonsterEntity Data
        {
            // The first read searches the database by the entity's Id and caches the result.
            // Assigning null makes the next read search again.
            get => _data ?? (_data = Database.Search<MonsterEntity>(CurrentEntity.Data.Id));
            set => _data = value;
        }

        public bool IsAttacking
        {
            // A bool view over Status: assigning false sets Idle whatever the previous status was,
            // Cooldown included.
            get => Status == AttackStatus.Attacking;
            set
            {
                if (value)
                    Status = AttackStatus.Attacking;
                else
                    Status = AttackStatus.Idle;
            }
        }

        #region Debug

        private void OnDrawGizmosSelected()
        {
            if (ProjectileSpawnPoint == null)
                return;
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(ProjectileSpawnPoint.position, Data.AttackScale);
        }

        #endregion

        #region Attack

        public override void Execute(Vector2 direction)
        {
            // The direction argument is ignored and the aim is recomputed from the spawn point to
            // the target's centre, so SearchTarget.TargetEntity must be set.
            var directionV3 = SearchTarget.TargetEntity.Center.position - ProjectileSpawnPoint.position;
            directionV3.z = 0; // Ignore z-axis for 2D movement
            // Gives a unit vector: a flat offset of (3, 4, 0) becomes (0.6, 0.8, 0).
            directionV3.Normalize();
            base.Execute(directionV3);
            FlipByAgent.WatchAttackDirection(directionV3);
        }

        /// <summary>
        /// The bullet's end point is AttackScale + 0.5 along the direction from the spawn point, so
        /// AttackScale 1 aims 1.5 units ahead. The attack event carries the damage, the knockback
        /// time and a critical roll for CurrentEntity.
        /// </summary>
        private void Execute(Vector2 direction, float damage, float knockBackTime)
        {
            var bulletType = BulletType;
            NetworkSingleton<BulletManager>.Instance.CreateBullet(
                ProjectileSpawnPoint.position,
                ProjectileSpawnPoint.position + (Vector3)direction * (Data.AttackScale + 0.5f),
                bulletType,
                Data.AttackScale,
                Data.AttackValue,
                new AttackEventBuilder(CurrentEntity, damage)
                    .SetKnockBackTime(knockBackTime)
                    .CalculateCritical(CurrentEntity)
                    .Build());
        }

        protected override void OnAttack(Vector2 direction)
        {
            // Damage and knockback are read from the stat values at the moment of the attack, so
            // buffs applied during the wind-up still count.
            Execute(direction, CurrentEntity.Stat.AttackDamage.Value, CurrentEntity.Stat.KnockBackTime.Value);
            FlipByAgent.WatchAttackDirection(direction);
        }

        public void StartAttackAniAction()
        {
        }

        public void EndAttackAniAction()
        {
            // Lifts the movement lock added by ExecuteAttackAction before ending the attack.
            _monsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
            OnAttackEnd();
        }

        public void ExecuteAttackAction()
        {
            _monsterStateController.AddStateCondition(MonsterState.StopMoveDuringAttack);
        }

        public void QuitAttackAnimationState()
        {
            // Lifts the movement lock without calling OnAttackEnd, for when the animation state is
            // left before it finishes.
            _monsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
        }
        #endregion
    }
}
