/*
 * Fires a bullet from the spawn point toward the search target's current position. It uses the
 * data's bullet type, scale and value and an attack event carrying damage, knock-back time and a
 * critical roll. The passed direction only drives the sprite flip.
 */
using UnityEngine;

namespace Attacks
{
    public class BoomerangAttack : ProjectileAttack
    {
        private void Execute(Vector2 direction, float damage, float knockBackTime)
        {
            var targetEntity = SearchTarget.TargetEntity;
            NetworkSingleton<BulletManager>.Instance.CreateBullet(
                ProjectileSpawnPoint.position,
                targetEntity.transform.position,
                Data.BulletType, Data.AttackScale,
                Data.AttackValue,
                new AttackEventBuilder(CurrentEntity, damage).SetKnockBackTime(knockBackTime)
                    .CalculateCritical(CurrentEntity).Build());
        }

        protected override void OnAttack(Vector2 direction)
        {
            // Short directions are scaled up: (0.3, 0.4) becomes (0.6, 0.8); longer ones pass
            // unchanged.
            if (direction.magnitude < 1)
                direction = direction.normalized;
            
            Execute(direction, CurrentEntity.Stat.AttackDamage.Value, CurrentEntity.Stat.KnockBackTime.Value);
            FlipByAgent.WatchAttackDirection(direction);
        }
    }
}
