/*
 * Plays the shield animation, waits _shieldCreateTime seconds, then sends all clients a floating
 * "+N" text. N is _maxSheildAmount scaled by the boss's remaining health fraction.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;

public class BossSkill_MoldyShield : BossSkillHolder
{
    private static readonly int ShieldHash = Animator.StringToHash("Shield");

    [SerializeField] private float _shieldCreateTime = 1;
    [SerializeField] private float _maxSheildAmount;

    protected MoldyBoss MoldyBoss;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        MoldyBoss = bossBase as MoldyBoss;
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(ShieldHash); 
        // Seconds are turned into milliseconds; canceling the skill ends the wait before the
        // amount is computed.
        await UniTask.Delay((int)(_shieldCreateTime*1000), cancellationToken:cancellationToken);
        // Example: 300 of 1000 health with a maximum of 200 gives 60, shown as "+60".
        var amount = (CurrentEntity.Health/CurrentEntity.Stat.MaxHealth.Value)*_maxSheildAmount;
        
        RpcShieldText(amount);
    }

    [ClientRpc]
    private void RpcShieldText(float amount)
    {
        var builder = DisplayTextUtility.GetPreset(TextType.Shield).GetBuilder();
        // The amount is truncated toward zero for display.
        builder = builder.SetText($"+{(int)amount}");
        builder = builder.SetFontSize(50);
        builder = builder.SetPosition(CurrentEntity.CenterPos + DisplayTextUtility.GetRandomPosition(0.3f, 0.5f));
        builder.Build();
    }
}
