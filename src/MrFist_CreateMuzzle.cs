/*
 * Restores the boss's muzzles. The skill can only be picked while the boss has no muzzle and
 * triggers the CreateMuzzle animation. At attack time it turns the muzzles on for all clients and
 * returns the boss to Normal.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class MrFist_CreateMuzzle : BossSkillHolder
{
    private static readonly int CreateMuzzleHash = Animator.StringToHash("CreateMuzzle");
    
    /// <summary>
    /// Returning the boss's current phase makes this skill match in every phase.
    /// </summary>
    public override int PhaseCondition
    {
        get { return BossBase.CurrentPhase; }
    }

    public override bool IsAttackable => _mrFistBoss.IsNoMuzzle;

    private MrFistWatch _mrFistWatch;
    private MrFistBoss _mrFistBoss;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _mrFistWatch = bossWatch as MrFistWatch;
        _mrFistBoss = bossBase as MrFistBoss;
    }

    public override void StopSkill()
    {
        base.StopSkill();
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        WaitOnAttack(attackTime).Forget();
    }
    
    /// <summary>
    /// Waits in milliseconds on the skill's token, so stopping the skill before attack time cancels
    /// the wait and the muzzles are not restored.
    /// </summary>
    private async UniTask WaitOnAttack(float attackTime)
    {
        await UniTask
            .Delay((int)(attackTime * 1000), cancellationToken: SkillCancellationTokenSource.Token);

        _mrFistBoss.RpcOnOffMuzzle(true);
        _mrFistBoss.SetCurState(MrFistBoss.FistState.Normal);
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        // The skill ends as soon as its attack finishes.
        StopSkill();
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(CreateMuzzleHash);
    }
}
