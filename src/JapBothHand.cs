/*
 * Alternates dash punches between the two fists for count rounds, 2 by default. Each round waits
 * until the gun fist is free and sends it at the laser-side target. It then waits half of that
 * fist's SkillDuration and does the same with the laser fist against the gun-side target, so the
 * dashes overlap. Targets are read again from GetLeftRightTarget before each dash.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.Threading;
public class JapBothHand : BothHandSkillHolder
{
    [SerializeField] private int count = 2;
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        for (int i = 0; i < count; i++)
        {
            await UniTask.WaitUntil(() =>
                    !BothHandManagerBoss.GunFist.ControllableJap.UsingSkill, cancellationToken: cancellationToken);
            (Entity gunTarget, Entity laserTarget) = GetLeftRightTarget();
            BothHandManagerBoss.GunFist.ControllableJap.UseFistSkill(laserTarget).Forget();
            await UniTask.WaitForSeconds(BothHandManagerBoss.GunFist.ControllableJap.SkillDuration / 2f, cancellationToken: cancellationToken);
            await UniTask.WaitUntil(() =>
                !BothHandManagerBoss.LaserFist.ControllableJap.UsingSkill, cancellationToken: cancellationToken);
            (gunTarget, laserTarget) = GetLeftRightTarget();
            BothHandManagerBoss.LaserFist.ControllableJap.UseFistSkill(gunTarget).Forget();
            await UniTask.WaitForSeconds(BothHandManagerBoss.LaserFist.ControllableJap.SkillDuration / 2f, cancellationToken: cancellationToken);
        }

        // The skill stops only after both fists have finished their last dash.
        await UniTask.WaitUntil(() =>
            !BothHandManagerBoss.GunFist.ControllableJap.UsingSkill && !BothHandManagerBoss.LaserFist.ControllableJap.UsingSkill, cancellationToken: cancellationToken);
        StopSkill();
    }
}
