/*
 * Plays the move that removes a fist's muzzle. Skill sets the watch to the Scissors fist type and
 * fires the MuzzleOut trigger. Once SetSkillLength supplies the attack time, a delayed task waits
 * that long, spawns an item, turns the muzzle off and sets the IsNoMuzzle state, the state
 * ControllableCreateMuzzle needs before it can run. The move is offered only while the boss is
 * hot.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
public class ControllableMuzzleOut : ControllableSkillHolder
{
    MrFistWatch _mrFistWatch;
    MrFistBoss _mrFistBoss;
    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        WaitOnAttack(attackTime).Forget();
    }
    private async UniTask WaitOnAttack(float attackTime)
    {
        // The delay uses the skill's token, so if the skill stops before attackTime, the item is
        // not spawned and the muzzle state stays unchanged.
        await UniTask.Delay((int)(attackTime * 1000f), cancellationToken: SkillCancellationTokenSource.Token);
        _mrFistBoss.SpawnItem();
        _mrFistBoss.RpcOnOffMuzzle(false);
        _mrFistBoss.SetCurState(MrFistBoss.FistState.IsNoMuzzle);
    }

    public override int PhaseCondition => BossBase.CurrentPhase;
    public override bool IsAttackable => _mrFistBoss.IsHot;

    static readonly int MuzzleOutHash = Animator.StringToHash("MuzzleOut");
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _mrFistWatch = bossWatch as MrFistWatch;
        _mrFistBoss = bossBase as MrFistBoss;
    }

    public override void StopSkill()
    {
        base.StopSkill();
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }

    /// <summary>
    /// Not async: the method returns a completed task at once, and the skill ends through
    /// OnAttackEnd.
    /// </summary>
    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Scissors);
        BossAnimator.SetTrigger(MuzzleOutHash);
        return UniTask.CompletedTask;
    }
}
