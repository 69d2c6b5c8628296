/*
 * Aims the skill at the current target and plays the mace throw animation; the lengths the
 * animation reports are passed to MaceThrowTask, and the end of the attack stops the skill.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class BossSkill_MaceThrow : BossSkillHolder
{
    [SerializeField] private Transform _maceStick, _leftHand;

    private static readonly int MaceThrowHash = Animator.StringToHash("MaceThrow");
    private MoldyBoss _moldyBoss;
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _moldyBoss = bossBase as MoldyBoss;
    }

    protected override void SetSkillLength(float[] lengths)
    {
        base.SetSkillLength(lengths);
        MaceThrowTask(lengths).Forget();
    }

    private async UniTask MaceThrowTask(float[] lengths)
    {
        await UniTask.CompletedTask;
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        BossBase.CalculateCenter = transform;
        // Needs a current target, since its position is read without a null check.
        Direction = (BossBase.SearchTarget.TargetEntity.transform.position - BossBase.CurrentEntity.Center.position).normalized;
        BossAnimator.SetTrigger(MaceThrowHash);
        return UniTask.CompletedTask;
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }
}
