/*
 * Runs a two-fist slap combo for a set number of rounds, with each round a gun-fist slap on the
 * right target followed by a laser-fist slap on the left target. The gun fist is started without
 * being awaited; after half its duration the code waits for the laser fist to be idle, gives it
 * the right target's position to exclude, re-picks targets and slaps with it. The same handoff
 * then runs the other way. After the loop it waits for both fists to go idle before calling
 * StopSkill.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class SlapBothHand : BothHandSkillHolder
{
    /// <summary>
    /// Number of right-then-left rounds; with 0 the loop is skipped and the skill only waits for
    /// both fists to be idle before stopping.
    /// </summary>
    [SerializeField] int count = 1;

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        for (int i = 0; i < count; i++)
        {
            var (leftTarget, rightTarget) = GetLeftRightTarget();

            // 오른손 공격
            BothHandManagerBoss.GunFist.ControllableSlap.UseFistSkill(rightTarget).Forget();
            // Only half the duration is awaited, so the next fist's slap overlaps the second half
            // of this one; a SkillDuration of 2 gives a 1 second gap.
            await UniTask.WaitForSeconds(BothHandManagerBoss.GunFist.ControllableSlap.SkillDuration * .5f, cancellationToken: cancellationToken);
            // 왼손 공격 제외할 대상 타겟 변경
            await UniTask.WaitUntil(() => !BothHandManagerBoss.LaserFist.ControllableSlap.UsingSkill, cancellationToken: cancellationToken);
            BothHandManagerBoss.LaserFist.ControllableSlap.SetNotIncludePosition(rightTarget.transform.position);

            (leftTarget, rightTarget) = GetLeftRightTarget();
            // 왼손 공격
            BothHandManagerBoss.LaserFist.ControllableSlap.UseFistSkill(leftTarget).Forget();
            await UniTask.WaitForSeconds(BothHandManagerBoss.LaserFist.ControllableSlap.SkillDuration * .5f, cancellationToken: cancellationToken);
            // 오른손 공격 제외할 대상 타겟 변경
            await UniTask.WaitUntil(() => !BothHandManagerBoss.GunFist.ControllableSlap.UsingSkill, cancellationToken: cancellationToken);
            BothHandManagerBoss.GunFist.ControllableSlap.SetNotIncludePosition(leftTarget.transform.position);
        }

        // 다 때렸는지 확인
        await UniTask.WaitUntil(() => !BothHandManagerBoss.GunFist.ControllableSlap.UsingSkill
            && !BothHandManagerBoss.LaserFist.ControllableSlap.UsingSkill, cancellationToken: cancellationToken);

        // Reached only once both fists report idle; a cancelled token throws out of an await first
        // and skips this call.
        StopSkill();
    }

    public override bool Weaved() => true;
}
