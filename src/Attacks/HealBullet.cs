/*
 * Homing bullet that heals players instead of damaging them. SetAttackEvent limits its layer mask
 * to players and BulletHitCondition accepts a target only when it is the attacker itself.
 * OnCollision, run on the server by the bullet's creator, heals each player at most once with
 * attackEvent.damage, only below the bullet's own Player's max health, and spends one Life per
 * player touched.
 */
using System.Linq;
using Mirror;
using UnityEngine;

namespace Attacks
{
    /// <summary>
    /// 지브리시 특수 피격 시 플레이어 회복 효과를 부여하는 총알입니다.
    /// </summary>
    public class HealBullet : FollowBullet
    {
        protected override void OnCollision(IDamageTaker other)
        {
            if (!IsCreatedBullet)
            {
                //총을 쏜 사람만 처리합니다.
                return;
            }

            if (!NetworkServer.active)
            {
                return;
            }

            Entity entity = other as Entity;
            if (entity.GetComponentInParent<IHealTaker>() is not Player player)
            {
                return;
            }

            // DamagedTarget limits each player to one heal; a player already at that health cap
            // still uses up a Life.
            if (DamagedTarget.Any(item => item == entity.gameObject))
            {
                return;
            }

            if (player.Health < this.Player.Stat.MaxHealth.Value)
            {
                player.TakeHeal(new HealEvent(attackEvent.attacker, attackEvent.damage, HealEventTypes.DefaultHeal, true, true, true));
            }

            DamagedTarget.Add(entity.gameObject);
            Life--;
            if (Life <= 0)
            {
                DestroyBullet();
            }
        }
        
        public override void SetAttackEvent(AttackEvent attackEvent)
        {
            base.SetAttackEvent(attackEvent);

            LayerMask = Bullet.AttackTargetToLayerMask(EntityType.Player);
        }

        /// <summary>
        /// A null attacker never hits; otherwise the only valid target is the attacker itself.
        /// </summary>
        protected override bool BulletHitCondition(Entity attacker, Entity target)
        {
            if (attacker == null)
            {
                return false;
            }
            return target == attacker;
        }
    }
}
