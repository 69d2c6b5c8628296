/*
 * Smash jump that brings a buried boss back out: it is offered only in the InTheGround state, and
 * the landing smash sets the boss to Normal.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using R3;

public class OresterSkill_JumpToIdle : BossSkill_Smash
{
     
    private OresterBoss _oresterBoss;

    public override bool IsAttackable => _oresterBoss.HasState(OresterBoss.OresterState.InTheGround);

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _oresterBoss = bossBase as OresterBoss;
    }

    protected override void OnSmash()
    {
        base.OnSmash();
        _oresterBoss.SetState(OresterBoss.OresterState.Normal);
    }
}
