/*
 * Runs count rounds of alternating smashes by the gun and laser fists. Each round the gun fist
 * smashes the right target. Halfway through that smash, once the laser fist is idle, the right
 * target's position goes to the laser fist's SetNotIncludePosition. The laser fist then smashes
 * the left target, and the same handoff runs with the roles swapped. Afterward it waits for both
 * fists to go idle, then calls StopSkill.
 */
using Cysharp.Threading.Tasks;
using System.Threading;
using UnityEngine;

public class SmashBothHand : BothHandSkillHolder
{
    [SerializeField]
    private int count = 2;

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        var (leftTarget, rightTarget) = GetLeftRightTarget();

        for (int i = 0; i < count; i++)
        {
            (leftTarget, rightTarget) = GetLeftRightTarget();

            BothHandManagerBoss.GunFist.ControllableSmash.UseFistSkill(rightTarget).Forget();

            // Waiting only half the duration lets the smashes overlap: with SkillDuration 2 and
            // count 2, each next smash starts 1 second in, for four smashes in all.
            await UniTask.WaitForSeconds(BothHandManagerBoss.GunFist.ControllableSmash.SkillDuration / 2, cancellationToken: cancellationToken);
            await UniTask.WaitUntil(() => !BothHandManagerBoss.LaserFist.ControllableSmash.UsingSkill, cancellationToken: cancellationToken);
            BothHandManagerBoss.LaserFist.ControllableSmash.SetNotIncludePosition(rightTarget.transform.position);

            (leftTarget, rightTarget) = GetLeftRightTarget();

            BothHandManagerBoss.LaserFist.ControllableSmash.UseFistSkill(leftTarget).Forget();

            await UniTask.WaitForSeconds(BothHandManagerBoss.LaserFist.ControllableSmash.SkillDuration / 2, cancellationToken: cancellationToken);
            await UniTask.WaitUntil(() => !BothHandManagerBoss.GunFist.ControllableSmash.UsingSkill, cancellationToken: cancellationToken);
            BothHandManagerBoss.GunFist.ControllableSmash.SetNotIncludePosition(leftTarget.transform.position);
        }

        await UniTask.WaitUntil(() => !BothHandManagerBoss.GunFist.ControllableSmash.UsingSkill && !BothHandManagerBoss.LaserFist.ControllableSmash.UsingSkill, cancellationToken: cancellationToken);
        StopSkill();
    }

    public override bool Weaved() => true;
}
