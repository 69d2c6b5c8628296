/*
 * Runs the muzzle-removal move on both fists at once against the same target. It stops once
 * neither fist is still using that skill. The move is offered only while the manager boss is hot.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.Threading;
public class MuzzleOutBothHand : BothHandSkillHolder
{
    public override int PhaseCondition => BossBase.CurrentPhase;
    public override bool IsAttackable => BothHandManagerBoss.IsHot;

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BothHandManagerBoss.GunFist.ControllableMuzzleOut.UseFistSkill(Target).Forget();
        BothHandManagerBoss.LaserFist.ControllableMuzzleOut.UseFistSkill(Target).Forget();
        await UniTask.WaitUntil(() =>
            !BothHandManagerBoss.GunFist.ControllableMuzzleOut.UsingSkill && !BothHandManagerBoss.LaserFist.ControllableMuzzleOut.UsingSkill,
            cancellationToken: cancellationToken);
        StopSkill();
    }
}
