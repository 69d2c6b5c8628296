/*
 * Smash jump that buries the boss: it is offered only when the boss is Normal and SkillIndex,
 * which JumpToSpin increments, is at least 2, and stopping it resets SkillIndex to 0.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using R3;

public class OresterSkill_JumpToDig : BossSkill_Smash
{
    private OresterBoss _oresterBoss;

    public override bool IsAttackable => _oresterBoss.HasState(OresterBoss.OresterState.Normal) && _oresterBoss.SkillIndex >= 2;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _oresterBoss = bossBase as OresterBoss;
    }

    protected override void OnSmash()
    {
        base.OnSmash();   
        _oresterBoss.SetState(OresterBoss.OresterState.InTheGround);
    }

    public override void StopSkill()
    {
        base.StopSkill();
        BossMove.StopMove();
        _oresterBoss.SkillIndex = 0;
    }
}
