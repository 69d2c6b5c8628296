/*
 * Boss that decides skill use through the same chain of checks as Blaster and also filters its own
 * incoming damage. A pre-processor hooked onto its entity in Awake cancels every hit while the
 * InvincibleMode flag is on. Otherwise, explosion damage is tripled and made critical, and it
 * interrupts the boss by stopping all its skills and firing the Shok trigger.
 */
using Data;
using UnityEngine;
using UnityEngine.Pool;

public class Bomber : BossBase
{
    private static readonly int ShokHash = Animator.StringToHash("Shok");
    
    private BossSideChase _bossSideChase;
    private bool _isInvincible = false;

    protected override void Awake()
    {
        base.Awake();
        _bossSideChase = GetComponent<BossSideChase>();
        // Hits on CurrentEntity are routed through AttackPreProcessor from here on.
        CurrentEntity.TakeDamagePreProcessor.AddPreProcessor(AttackPreProcessor, true);
    }

    private void AttackPreProcessor(AttackEvent attackEvent)
    {
        if (_isInvincible)
        {
            attackEvent.isProcessable = false;
            // Returning early means an invincible boss also skips the explosion reaction.
            return;
        }
        if (attackEvent.damageType.HasFlagNonAlloc(DamageType.Explosion))
        {
            // For example, a 10-damage explosion becomes 30.
            attackEvent.damage *= 3;
            attackEvent.isCritical = true;
            
            StopAllSkills();
            BossAnimator.SetTrigger(ShokHash);
        }
    }

    protected override bool CanUseSkill(BossSkillHolder skillHolder)
    {
        if (skillHolder.SkillRatio == 0f)
        {
            return false;
        }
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

        // Uses the side-chase component cached in Awake.
        if (Vector2.Distance(transform.position, _bossSideChase.TargetPos) > skillHolder.Data.AttackRange)
        {
            return false;
        }

        if (skillHolder.Data.SkillCondition == SkillCondition.None)
        {
            return true;
        }

        if (skillHolder.Data.SkillCondition == SkillCondition.TargetLowHp &&
            target is LivingEntity livingEntity)
        {
            return livingEntity.Health / livingEntity.Stat.MaxHealth.Value 
                < skillHolder.Data.SkillConditionValue / 100f;
        }

        if (skillHolder.Data.SkillCondition == SkillCondition.LowHp &&
            CurrentEntity)
        {
            // LowHp uses <= where TargetLowHp uses <, so with SkillConditionValue 50 the boss
            // qualifies at exactly half health.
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

            // Targets are gathered around CurrentEntity.CenterPos but measured from
            // transform.position, so a found target can still read farther than
            // SkillConditionValue. If no target is found, float.MaxValue remains and the check
            // passes.
            using var pooledObject = CurrentEntity.GetAttackTargetsInRange(CurrentEntity.AttackTargets, skillHolder.Data.SkillConditionValue, out var monstersInRange, CurrentEntity.CenterPos);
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
            return false;
        }
        
        // Any unhandled condition, or TargetLowHp with a non-living target, logs a warning and
        // refuses.
        UnityEngine.Debug.LogWarning("SkillCondition이 없습니다.");
        return false;
    }

    public void InvincibleMode(bool isInvincible)
    {
        // Read only by AttackPreProcessor; none of the skill checks use it.
        _isInvincible = isInvincible;
    }

    public override bool Weaved()
    {
        return true;
    }
}
