/*
 * Runs the rage skill. Starting it fires the Rage animator trigger and completes at once. Setting
 * its length starts a timer that moves the boss one phase on after attackTime. When the attack
 * ends, clients get onRage, the skill stops, and the boss's range-check centre goes back to its
 * entity's centre.
 */
using Mirror;
using UnityEngine;
using Cysharp.Threading.Tasks;
using System.Threading;
using R3;
using UnityEngine.Serialization;
using UnityEngine.Events;
using Cysharp.Threading.Tasks.Linq;

public class BossSkill_SoftRage : BossSkillHolder
{
    [SerializeField] public UnityEvent onRage = new UnityEvent();

    private static readonly int RageHash = Animator.StringToHash("Rage");

    public override bool IsAttackable => BossBase.IsRageAble;

    public override void StopSkill()
    {
        base.StopSkill();
        BossBase.CalculateCenter = BossBase.CurrentEntity.Center;
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        RpcOnAttackEnd();
        StopSkill();
    }

    [ClientRpc]
    private void RpcOnAttackEnd()
    {
        onRage.Invoke();
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);

        WaitOnAttack(attackTime).Forget();
    }

    /// <summary>
    /// The phase check stops a second advance if the boss has already left SkillTargetPhase.
    /// Cancelling the skill token ends the wait before the check, so the phase does not change.
    /// </summary>
    public virtual async UniTask WaitOnAttack(float attackTime)
    {
        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);

        if (BossBase.CurrentPhase == SkillTargetPhase)
        {
            BossBase.SetPhase(BossBase.CurrentPhase + 1);
        }
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(RageHash);
        return UniTask.CompletedTask;
    }
}
