/*
 * Fires a bullet from the spawn point at the searched target's CenterPos whenever OnAttack runs,
 * using this entity's attack damage and knock-back stats, then turns the sprite toward the attack
 * direction.
 */
using UnityEngine;

namespace Attacks
{
    /// <summary>
    /// 블랙리본 몬스터 포격 기능입니다.
    /// </summary>
    public class CannonProjectileAttack : ProjectileAttack
    {
        Movements.FlipByAgent _flipByAgent;
        /// <summary>
        /// The direction argument does not steer the shot; the bullet's end point is always the
        /// current target's CenterPos.
        /// </summary>
        private void Execute(Vector2 direction, float damage, float knockBackTime)
        {
            Entity target = SearchTarget.TargetEntity;

            BulletManager.Instance.CreateBullet(ProjectileSpawnPoint.position, target.CenterPos, Data.BulletType, Data.AttackScale, Data.AttackValue,
                new AttackEventBuilder(CurrentEntity, damage)
                .SetKnockBackTime(knockBackTime).CalculateCritical(CurrentEntity).Build());
        }
        protected override void OnAttack(Vector2 direction)
        {
            // A direction shorter than unit length is stretched to length 1, e.g. (0.3,0.4)
            // becomes (0.6,0.8); longer vectors pass unchanged.
            if (direction.magnitude < 1)
            {
                direction = direction.normalized;
            }


            Execute(direction, CurrentEntity.Stat.AttackDamage.Value, CurrentEntity.Stat.KnockBackTime.Value);
            _flipByAgent = FlipByAgent;
            _flipByAgent.WatchAttackDirection(direction);
        }
    }
}
