/*
 * Runs the same alternating right-then-left slap combo through each fist's ControllableSlap2 for a
 * set number of rounds. Each slap is started without being awaited. After half its duration the
 * other fist is waited on until idle, given the just-hit target's position to exclude, and then
 * slaps a freshly picked target. After the last round it waits for both fists to be idle and calls
 * StopSkill, and the cancellation token aborts any of these waits.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class SlapBothHand2 : BothHandSkillHolder
{
    /// <summary>
    /// Rounds of paired slaps; 0 skips straight to the final idle wait.
    /// </summary>
    [SerializeField] int count = 1;

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        for (int i = 0; i < count; i++)
        {
            var (leftTarget, rightTarget) = GetLeftRightTarget();

            // 오른손 공격
            BothHandManagerBoss.GunFist.ControllableSlap2.UseFistSkill(rightTarget).Forget();
            // Half of this fist's duration, e.g. 1.5 seconds for a SkillDuration of 3, so the two
            // slaps overlap.
            await UniTask.WaitForSeconds(BothHandManagerBoss.GunFist.ControllableSlap2.SkillDuration * .5f, cancellationToken: cancellationToken);
            // 왼손 공격 제외할 대상 타겟 변경
            await UniTask.WaitUntil(() => !BothHandManagerBoss.LaserFist.ControllableSlap2.UsingSkill, cancellationToken: cancellationToken);
            BothHandManagerBoss.LaserFist.ControllableSlap2.SetNotIncludePosition(rightTarget.transform.position);

            (leftTarget, rightTarget) = GetLeftRightTarget();
            // 왼손 공격
            BothHandManagerBoss.LaserFist.ControllableSlap2.UseFistSkill(leftTarget).Forget();
            await UniTask.WaitForSeconds(BothHandManagerBoss.LaserFist.ControllableSlap2.SkillDuration * .5f, cancellationToken: cancellationToken);
            // 오른손 공격 제외할 대상 타겟 변경
            await UniTask.WaitUntil(() => !BothHandManagerBoss.GunFist.ControllableSlap2.UsingSkill, cancellationToken: cancellationToken);
            // The left target was picked after the first exclusion was set, so each fist's next
            // exclusion tracks the latest target the other fist hit.
            BothHandManagerBoss.GunFist.ControllableSlap2.SetNotIncludePosition(leftTarget.transform.position);
        }

        // 다 때렸는지 확인
        await UniTask.WaitUntil(() => !BothHandManagerBoss.GunFist.ControllableSlap2.UsingSkill
            && !BothHandManagerBoss.LaserFist.ControllableSlap2.UsingSkill, cancellationToken: cancellationToken);

        StopSkill();
    }

    public override bool Weaved() => true;
}
