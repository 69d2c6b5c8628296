/*
 * Roar multiplies the boss's move and attack speed by the serialized factors, with this skill as
 * the modifier source, then plays the roar animation. The attack end stops the skill.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class BossSkill_Roar : BossSkillHolder
{
    /// <summary>
    /// A multiplicative factor; the default 2 doubles the stat.
    /// </summary>
    [SerializeField] private float _moveSpeedMultiplier = 2;
    [SerializeField] private float _attackSpeedMultiplier = 2;
    
    protected MoldyBoss MoldyBoss;

    private static readonly int RoarHash = Animator.StringToHash("Roar");

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        MoldyBoss = bossBase as MoldyBoss;
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        CurrentEntity.Stat.MoveSpeed.AddStatModifier(new StatModifierMultiplicative(this, _moveSpeedMultiplier));
        CurrentEntity.Stat.AttackSpeed.AddStatModifier(new StatModifierMultiplicative(this, _attackSpeedMultiplier));
        BossAnimator.SetTrigger(RoarHash);
        return UniTask.CompletedTask;
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }
}
