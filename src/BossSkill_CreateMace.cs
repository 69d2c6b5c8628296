/*
 * Skill for the MoldyBoss that grows a new mace head, and it counts as attackable only while the
 * boss has none. Skill waits half a second and fires the NewHead animation trigger. When the
 * animation length is set, a separate wait of attackTime seconds calls NewMaceHead. The attack-end
 * event then stops the skill.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class BossSkill_CreateMace : BossSkillHolder
{
    private MoldyBoss _moldyBoss;
    private static readonly int NewHeadHash = Animator.StringToHash("NewHead");
    public override bool IsAttackable => !_moldyBoss.HasMaceHead;
    public override int PhaseCondition => BossBase.CurrentPhase;
    
    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _moldyBoss =  bossBase as MoldyBoss;
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        
        WaitOnAttack(attackTime).Forget();
    }

    private async UniTask WaitOnAttack(float attackTime)
    {
        // If the skill's token is cancelled before attackTime elapses, the wait throws and
        // NewMaceHead is not called.
        await UniTask.WaitForSeconds(attackTime,false,PlayerLoopTiming.Update,SkillCancellationTokenSource.Token);
        _moldyBoss.NewMaceHead();
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        await Cysharp.Threading.Tasks.UniTask.WaitForSeconds(0.5f,false,PlayerLoopTiming.Update,cancellationToken);
        BossAnimator.SetTrigger(NewHeadHash);
    }
}
