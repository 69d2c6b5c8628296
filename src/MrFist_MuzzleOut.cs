using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// While the fist is hot it throws off its muzzle: at the animation's attack time the muzzle drops
/// as an item and the fist goes on without it until the muzzle is regrown.
/// </summary>
public class MrFist_MuzzleOut : BossSkillHolder
{
    private static readonly int MuzzleOutHash = Animator.StringToHash("MuzzleOut");
    private MrFistWatch _mrFistWatch;
    private MrFistBoss _mrFistBoss;

    public override int PhaseCondition => BossBase.CurrentPhase;

    public override bool IsAttackable => _mrFistBoss.IsHot;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _mrFistWatch = bossWatch as MrFistWatch;
        _mrFistBoss = bossBase as MrFistBoss;
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        WaitOnAttack(attackTime).Forget();
    }

    private async UniTask WaitOnAttack(float attackTime)
    {
        await UniTask.Delay((int)(attackTime * 1000f), cancellationToken: SkillCancellationTokenSource.Token);
        _mrFistBoss.SpawnItem();
        _mrFistBoss.RpcOnOffMuzzle(false);
        _mrFistBoss.SetCurState(MrFistBoss.FistState.IsNoMuzzle);
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Scissors);
        BossAnimator.SetTrigger(MuzzleOutHash);
        return UniTask.CompletedTask;
    }
}
