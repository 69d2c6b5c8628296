/*
 * Mirror of the bullet combo with the roles swapped: the laser fist's quick laser starts, the gun
 * fist's slap follows 0.2 seconds later, and the skill stops once neither fist is still using its
 * skill.
 */
using System.Threading;
using Cysharp.Threading.Tasks;

public class QuickLaserBothHand : BothHandSkillHolder
{
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        // 1. 레이저 손 스킬
        // 2. 0.2초 대기
        // 3. 권총 손 슬랩
        // 4. 둘 다 완료 시까지 대기
        // 5. 스킬 종료
        BothHandManagerBoss.LaserFist.ControllableQuickLaser.UseFistSkill(Target).Forget();

        await UniTask.WaitForSeconds(0.2f, cancellationToken: cancellationToken);

        BothHandManagerBoss.GunFist.ControllableSlap2.UseFistSkill(Target).Forget();
        
        // The fist skills run without being awaited, so their UsingSkill flags are polled to see
        // when both have ended.
        await UniTask.WaitUntil(() =>
        {
            return !BothHandManagerBoss.LaserFist.ControllableQuickLaser.UsingSkill &&
                   !BothHandManagerBoss.GunFist.ControllableSlap2.UsingSkill;
        }, cancellationToken: cancellationToken);
        
        StopSkill();
        return;
    }
}
