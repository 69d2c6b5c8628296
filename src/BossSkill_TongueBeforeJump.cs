/*
 * Chooses where the boss jumps: a random point within _dist of the target, clamped to the world,
 * capped at MaxMoveDistance from the boss, then clamped again by attack range.
 */
using UnityEngine;

public class BossSkill_TongueBeforeJump : BossSkill_JumpAndSmash
{
    [SerializeField] private float _dist = 3f;

    protected override Vector3? GetTargetPos()
    {
        if (Target == null)
            return null;

        if (EaterBoss == null)
            return null;

        var pos = Target.transform.position + (Vector3)Random.insideUnitCircle * _dist;
        pos = WorldBound.Clamp(pos);
        Direction = (pos - transform.position).normalized;

        if (Vector2.Distance(pos, transform.position) > MaxMoveDistance)
        {
            pos = transform.position + (Vector3)Direction * MaxMoveDistance;
        }

        // 1.5 × 0.8 = 1.2, so AttackRange 2 with BossScale 1 gives range 2.4.
        var range = AttackRange * EaterBoss.BossScale * 1.5f * 0.8f;
        TargetPosition = WorldBound.Clamp(pos, new Vector2(range, range * YRatio));
        return TargetPosition;
    }
}
