/*
 * Boss that lets a skill fire only after a fixed chain of checks: a nonzero ratio, a matching
 * phase, a found target, the cooldown flag, distance to the side-chase target point, and then a
 * condition taken from the skill data.
 */
using Data;
using UnityEngine;

public class Blaster : BossBase
{
    private BossSideChase _bossSideChase;
    protected override void Awake()
    {
        base.Awake();
        // Cached once because the range check in CanUseSkill reads its TargetPos on every call.
        _bossSideChase = GetComponent<BossSideChase>();
    }
    
    protected override bool CanUseSkill(BossSkillHolder skillHolder)
    {
        if (skillHolder.SkillRatio == 0f)
        {
            return false;
        }
        // The search runs before the phase check, so it happens even for skills the phase then
        // rejects.
        Entity target = SearchTarget.Search(skillHolder.Data.SkillTargetType);
        if (skillHolder.Data.PhaseCondition != Phase)
        {
            return false;
        }
        if (target == null)
        {
            return false;
        }

        if (skillHolder.IsCoolTime == false)
        {
            return false;
        }

        // Range is measured to the side-chase target point, not to the searched target.
        if (Vector2.Distance(transform.position, _bossSideChase.TargetPos) > skillHolder.Data.AttackRange)
        {
            return false;
        }

        if (skillHolder.Data.SkillCondition == SkillCondition.None)
        {
            return true;
        }

        // If the target is not a LivingEntity, this branch is skipped and the check falls through
        // to the later conditions.
        if (skillHolder.Data.SkillCondition == SkillCondition.TargetLowHp &&
            target is LivingEntity livingEntity)
        {
            // With SkillConditionValue 30, a target at 25 of 100 health gives 0.25 < 0.30, so the
            // skill passes; at exactly 30 it does not.
            return livingEntity.Health / livingEntity.Stat.MaxHealth.Value 
                < skillHolder.Data.SkillConditionValue / 100f;
        }

        if (skillHolder.Data.SkillCondition == SkillCondition.LowHp &&
            CurrentEntity)
        {
            return CurrentEntity.Health / CurrentEntity.Stat.MaxHealth.Value 
                <= skillHolder.Data.SkillConditionValue / 100f;
        }

        if (skillHolder.Data.SkillCondition == SkillCondition.NotLowHp &&
            CurrentEntity)
        {
            return CurrentEntity.Health / CurrentEntity.Stat.MaxHealth.Value 
                > skillHolder.Data.SkillConditionValue / 100f;
        }


        if (skillHolder.Data.SkillCondition == SkillCondition.NonTargetClose)
        {
            float targetDistance = float.MaxValue;

            // When no attack target is found, targetDistance stays at float.MaxValue and the check
            // passes.
            using var pooledObject = CurrentEntity.GetAttackTargetsInRange(CurrentEntity.AttackTargets, skillHolder.Data.SkillConditionValue, out var monstersInRange);
            foreach (LivingEntity monster in monstersInRange)
            {
                float distance = Vector2.Distance(monster.transform.position, transform.position);
                if (distance < targetDistance)
                {
                    targetDistance = distance;
                }
            }

            return targetDistance > skillHolder.Data.SkillConditionValue;
        }

        if (skillHolder.Data.SkillCondition == SkillCondition.UsedSkill)
        {
            // UsedSkill never passes this check.
            return false;
        }
        
        // Reached for any other condition, including TargetLowHp with a non-living target.
        UnityEngine.Debug.LogWarning("SkillCondition이 없습니다.");
        return false;
    }
    
    public override bool Weaved()
    {
        return true;
    }
}
