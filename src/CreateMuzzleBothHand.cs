/*
 * Runs the muzzle-creation move on both fists at once against the same target. It stops only when
 * neither fist is still using that skill. The move is offered only while the manager boss reports
 * IsNoMuzzle.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.Threading;
using System;
public class CreateMuzzleBothHand : BothHandSkillHolder
{
    public override int PhaseCondition => BossBase.CurrentPhase;
    public override bool IsAttackable => BothHandManagerBoss.IsNoMuzzle;

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BothHandManagerBoss.GunFist.ControllableCreateMuzzle.UseFistSkill(Target).Forget();
        BothHandManagerBoss.LaserFist.ControllableCreateMuzzle.UseFistSkill(Target).Forget();
        await UniTask.WaitUntil(() =>
            !BothHandManagerBoss.GunFist.ControllableCreateMuzzle.UsingSkill && !BothHandManagerBoss.LaserFist.ControllableCreateMuzzle.UsingSkill,
            cancellationToken: cancellationToken);
        StopSkill();
    }
}
