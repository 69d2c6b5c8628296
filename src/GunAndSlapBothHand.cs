/*
 * Runs the gun fist's shot and the laser fist's smashes together on one target, the player
 * farthest from the gun's start point. The three smashes run one after another, and the skill ends
 * only after the gun fist finishes.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
public class GunAndSlapBothHand : BothHandSkillHolder
{
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        Vector2 start = BothHandManagerBoss.GunFist.ControllableGunShot.GetAttackStartPos();
        // The target is chosen from the gun's start point, not from the boss's current position.
        Entity gunTarget = GetFarthestTarget(start);

        BothHandManagerBoss.GunFist.ControllableGunShot.UseFistSkill(gunTarget).Forget();
        BothHandManagerBoss.LaserFist.ControllableSmash.UseFistSkill(gunTarget).Forget();

        // Wait at least as long as the gun fist's move before checking on the smash.
        await UniTask.WaitForSeconds(BothHandManagerBoss.GunFist.ControllableGunShot.GetMoveTime(), cancellationToken: cancellationToken, ignoreTimeScale: false);
        await UniTask.WaitUntil(() => !BothHandManagerBoss.LaserFist.ControllableSmash.UsingSkill, cancellationToken: cancellationToken);
        await UniTask.WaitForSeconds(1f, cancellationToken: cancellationToken, ignoreTimeScale: false);
        
        // Each smash starts only after the previous one reports UsingSkill false.
        BothHandManagerBoss.LaserFist.ControllableSmash.UseFistSkill(gunTarget).Forget();
        await UniTask.WaitUntil(() => !BothHandManagerBoss.LaserFist.ControllableSmash.UsingSkill, cancellationToken: cancellationToken);
        
        BothHandManagerBoss.LaserFist.ControllableSmash.UseFistSkill(gunTarget).Forget();
        await UniTask.WaitUntil(() => !BothHandManagerBoss.LaserFist.ControllableSmash.UsingSkill, cancellationToken: cancellationToken);
        
        
        await UniTask.WaitUntil(() => !BothHandManagerBoss.GunFist.ControllableGunShot.UsingSkill, cancellationToken: cancellationToken);
        StopSkill();
    }
}
