/*
 * Extends the chase skill with a time limit: once the chase has run longer than
 * _boxerMaxChaseTime, it adds two to the attack count when the boss is a Boxer, then stops the
 * skill.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class BossSkill_BoxerChaseTarget : BossSkill_ChaseTarget
{
    [SerializeField] private float _boxerMaxChaseTime = 2f;
    private Boxer _boxer;
    public override void Init(BossBase bossBase, BossMove bossMove,BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _boxer = bossBase as Boxer;
    }

    protected override void OnMoveUpdate(float moveTime)
    {
        if (_boxerMaxChaseTime < moveTime)
        {
            if (_boxer != null)
            {
                _boxer.AddAttackCount(2);
            }
            StopSkill();
        }
    }
}
