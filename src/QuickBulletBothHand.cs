/*
 * Combines two fist skills: the gun fist's quick bullet starts, the laser fist's slap follows 0.2
 * seconds later, and the combined skill stops once neither fist reports UsingSkill.
 */
using System.Threading;
using Cysharp.Threading.Tasks;

public class QuickBulletBothHand : BothHandSkillHolder
{
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        // 1. 권총 손 스킬
        // 2. 0.2초 대기
        // 3. 레이저 손 슬랩
        // 4. 둘 다 완료 시까지 대기
        // 5. 스킬 종료
        BothHandManagerBoss.GunFist.ControllableQuickBullet.UseFistSkill(Target).Forget();
        
        await UniTask.WaitForSeconds(0.2f, cancellationToken: cancellationToken);

        BothHandManagerBoss.LaserFist.ControllableSlap2.UseFistSkill(Target).Forget();

        // Both fist skills are started without awaiting them, so completion is detected by polling
        // their UsingSkill flags.
        await UniTask.WaitUntil(() =>
        {
            return !BothHandManagerBoss.GunFist.ControllableQuickBullet.UsingSkill &&
                   !BothHandManagerBoss.LaserFist.ControllableSlap2.UsingSkill;
        }, cancellationToken: cancellationToken);

        StopSkill();
        return;
    }
}
