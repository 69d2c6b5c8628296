/*
 * Runs only on the server. If the monster's current target passes the Player flag check, it acts
 * as a plain monster arc attack. Otherwise it kicks grounded, non-flying targets that match the
 * type mask toward the nearest player and then damages them.
 */
using Enemies;
using CyvaVan.Data;
using UnityEngine;

namespace Attacks
{
    public class MonsterTeamKickArcAttack : MonsterArcAttack
    {
        private float _kickForce = 7;
        
        protected override bool AttackTarget(Entity target)
        {
            if (isServer == false) return false;
            if (SearchTarget.TargetEntity != null && EntityType.Player.HasFlagNonAlloc(SearchTarget.TargetEntity.EntityType))
                return base.AttackTarget(target);
            
            if (target is LivingEntity livingTarget)
            {
                var enemy=livingTarget.GetComponent<Enemy>();
                if (enemy != null && enemy.monsterType==global::Data.MonsterType.Flying) return false;
                if (!livingTarget.IsGroundedEntity)
                    return false;
                if (_targetType != EntityType.None && ((_targetType & livingTarget.EntityType) == 0))
                    return false;
                
                // A kick needs a player to aim at; with no player found the target is left
                // untouched.
                var searchedTarget = SearchTarget.Search(EntityType.Player, false, global::TargetType.CloseTarget, false);
                if (searchedTarget == null) return false;
                Vector3 dir = searchedTarget.transform.position - transform.position;
                // The kick distance is _kickForce scaled by the remaining resistance and capped at
                // the monster-to-player distance: resistance 0.5 gives 3.5, cut to 2 if the player
                // is 2 away. The offset is added to the target's own position.
                Vector3 calcPos = livingTarget.transform.position + dir.normalized * 
                    Mathf.Clamp(_kickForce * (1 - livingTarget.Stat.KnockBackResistance.Value),0, dir.magnitude);
                
                livingTarget.ThrowToPoint(calcPos, 0.5f, 6f);
                return base.AttackTarget(target);
            }

            return false;
        }
    }
}
