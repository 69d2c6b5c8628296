/*
 * Starts the rage skill on both the gun fist and the laser fist at once, then stops this skill
 * only after both fists have finished.
 */
using Cysharp.Threading.Tasks;

public class FistRageBothHand : BothHandSkillHolder
{
    public override bool IsAttackable => BossBase.IsRageAble;

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        BothHandManagerBoss.GunFist.ControllableRage.UseFistSkill(Target).Forget();
        BothHandManagerBoss.LaserFist.ControllableRage.UseFistSkill(Target).Forget();
        // Polled each Update. Cancellation ends the wait without calling StopSkill.
        await UniTask.WaitUntil(() => !BothHandManagerBoss.GunFist.ControllableRage.UsingSkill &&
                                      !BothHandManagerBoss.LaserFist.ControllableRage.UsingSkill, PlayerLoopTiming.Update, cancellationToken);
        StopSkill();
    }
}
