/*
 * Keeps one fist smashing while the other is groggy. Each smash must end before the fist retargets
 * to the entity nearest it and smashes again. The loop ends when the groggy fist recovers or the
 * token is cancelled.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.Threading;
public class OneHandGroggyBothHand : BothHandSkillHolder
{
    public override int PhaseCondition => BossBase.CurrentPhase;
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        ControllableMrFist normalFist;
        ControllableMrFist groggyFist;
        if (BothHandManagerBoss.GunFist.MonsterStateController.HasState(MonsterState.Groggy))
        {
            groggyFist = BothHandManagerBoss.GunFist;
            normalFist = BothHandManagerBoss.LaserFist;
        }
        else
        {
            // The laser fist is taken as groggy without a check. If neither fist is groggy, the
            // loop below never runs and the skill stops at once.
            groggyFist = BothHandManagerBoss.LaserFist;
            normalFist = BothHandManagerBoss.GunFist;
        }

        while (groggyFist.MonsterStateController.HasState(MonsterState.Groggy) && !cancellationToken.IsCancellationRequested)
        {
            normalFist.ControllableSmash.UseFistSkill(Target).Forget();
            await UniTask.WaitUntil(() =>
                !normalFist.ControllableSmash.UsingSkill, cancellationToken: cancellationToken);
            // The target is the entity closest to the smashing fist, not the original target.
            Target = GetClosestTarget(normalFist.transform.position);
        }
        StopSkill();
    }
}
