/*
 * Pairs the laser fist's laser shot with three smashes by the gun fist against one target. The
 * target is the entity farthest from the laser shot's start position, and the laser shot and the
 * first smash start together. The second and third smashes each start only after the previous one
 * ends, the second also waiting 1 s. The skill stops once the laser shot has finished as well.
 */
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.Threading;
public class LaserAndSlapBothHand : BothHandSkillHolder
{
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        Vector2 startPos = BothHandManagerBoss.LaserFist.ControllableLaserShot.GetAttackStartPos();
        Entity gunTarget = GetFarthestTarget(startPos);
        // 상대 방향에서 돌진 시작
        BothHandManagerBoss.LaserFist.ControllableLaserShot.UseFistSkill(gunTarget).Forget();
        BothHandManagerBoss.GunFist.ControllableSmash.UseFistSkill(gunTarget).Forget();
        
        // The smash wait starts only after the laser's move time has passed. If the first smash
        // ends earlier, this wait sets the pace.
        await UniTask.WaitForSeconds(BothHandManagerBoss.LaserFist.ControllableLaserShot.GetMoveTime(), cancellationToken: cancellationToken);
        await UniTask.WaitUntil(() =>
            !BothHandManagerBoss.GunFist.ControllableSmash.UsingSkill, cancellationToken: cancellationToken);
        // A 1 s pause between the first smash and the second.
        await UniTask.WaitForSeconds(1f, cancellationToken: cancellationToken);
        BothHandManagerBoss.GunFist.ControllableSmash.UseFistSkill(gunTarget).Forget();
        await UniTask.WaitUntil(() =>
            !BothHandManagerBoss.GunFist.ControllableSmash.UsingSkill, cancellationToken: cancellationToken);
        BothHandManagerBoss.GunFist.ControllableSmash.UseFistSkill(gunTarget).Forget();
        await UniTask.WaitUntil(() =>
            !BothHandManagerBoss.GunFist.ControllableSmash.UsingSkill, cancellationToken: cancellationToken);

        await UniTask.WaitUntil(() =>
            !BothHandManagerBoss.LaserFist.ControllableLaserShot.UsingSkill, cancellationToken: cancellationToken);
        StopSkill();
    }
}
