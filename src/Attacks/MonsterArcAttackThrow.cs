/*
 * Extends the monster arc attack so that each living target it damages is also thrown along the
 * attack direction.
 */
using Enemies;
using UnityEngine;
using UnityEngine.Serialization;

namespace Attacks
{
    public class MonsterArcAttackThrow : MonsterArcAttack
    {
        protected override bool AttackTarget(Entity target)
        {
            bool result = base.AttackTarget(target);

            if (result)
            {
                // The throw distance is knockback power scaled by the remaining resistance: power
                // 4 and resistance 0.25 throw 3 units, and resistance of 1 or more means no throw.
                if (target is LivingEntity livingTarget && livingTarget.Stat.KnockBackResistance.Value < 1)
                {
                    livingTarget.ThrowToPoint(livingTarget.transform.position + (Vector3)Direction.normalized *
                        CurrentEntity.Stat.KnockBackPower.Value  * (1 - livingTarget.Stat.KnockBackResistance.Value),
                         0.3f,10f);
                }
            }

            return result;
        }
    }
}
