/*
 * Runs count rounds of alternating smashes using each fist's ControllableSmash2. Each round the
 * gun fist smashes the right target. After half its SkillDuration, once the laser fist is idle,
 * that target's position is given to the laser fist's SetNotIncludePosition before the laser fist
 * smashes the left target. The mirror handoff then runs for the gun fist. It ends by waiting for
 * both fists to go idle, then calls StopSkill.
 */
using Cysharp.Threading.Tasks;
using System.Threading;
using UnityEngine;

public class SmashBothHand2 : BothHandSkillHolder
{
    [SerializeField]
    private int count = 2;

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        var (leftTarget, rightTarget) = GetLeftRightTarget();

        for (int i = 0; i < count; i++)
        {
            (leftTarget, rightTarget) = GetLeftRightTarget();

            BothHandManagerBoss.GunFist.ControllableSmash2.UseFistSkill(rightTarget).Forget();

            // The half-duration wait overlaps the two smashes: a 3 second SkillDuration starts the
            // laser fist's step 1.5 seconds in.
            await UniTask.WaitForSeconds(BothHandManagerBoss.GunFist.ControllableSmash2.SkillDuration / 2, cancellationToken: cancellationToken);
            await UniTask.WaitUntil(() => !BothHandManagerBoss.LaserFist.ControllableSmash2.UsingSkill, cancellationToken: cancellationToken);
            BothHandManagerBoss.LaserFist.ControllableSmash2.SetNotIncludePosition(rightTarget.transform.position);

            (leftTarget, rightTarget) = GetLeftRightTarget();

            BothHandManagerBoss.LaserFist.ControllableSmash2.UseFistSkill(leftTarget).Forget();

            await UniTask.WaitForSeconds(BothHandManagerBoss.LaserFist.ControllableSmash2.SkillDuration / 2, cancellationToken: cancellationToken);
            await UniTask.WaitUntil(() => !BothHandManagerBoss.GunFist.ControllableSmash2.UsingSkill, cancellationToken: cancellationToken);
            BothHandManagerBoss.GunFist.ControllableSmash2.SetNotIncludePosition(leftTarget.transform.position);
        }

        await UniTask.WaitUntil(() => !BothHandManagerBoss.GunFist.ControllableSmash2.UsingSkill && !BothHandManagerBoss.LaserFist.ControllableSmash2.UsingSkill, cancellationToken: cancellationToken);
        StopSkill();
    }

    public override bool Weaved() => true;
}
