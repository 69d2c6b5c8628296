/*
 * Starts Rampage on both the gun fist and the laser fist with the same target, and ends this
 * combined skill once neither reports UsingSkill.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class RampageBothHand : BothHandSkillHolder
{
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BothHandManagerBoss.GunFist.ControllableRampage.UseFistSkill(Target).Forget();
        BothHandManagerBoss.LaserFist.ControllableRampage.UseFistSkill(Target).Forget();
        await UniTask.WaitUntil(() => !BothHandManagerBoss.GunFist.ControllableRampage.UsingSkill && !BothHandManagerBoss.LaserFist.ControllableRampage.UsingSkill, cancellationToken: cancellationToken);
        StopSkill();
    }

    public override bool Weaved() => true;
}
