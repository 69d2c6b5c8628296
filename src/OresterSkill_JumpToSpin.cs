/*
 * Smash jump that puts the boss into its Spin state; it is offered only while the boss is Normal
 * and more than three bullet enemies test true. Each use increments SkillIndex, which JumpToDig
 * needs to be at least 2.
 */
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using R3;
public class OresterSkill_JumpToSpin : BossSkill_Smash
{
    [SerializeField] private float _moveTime = 1.16f;
    private OresterBoss _oresterBoss;

    public override bool IsAttackable => _oresterBoss.HasState(OresterBoss.OresterState.Normal) && _oresterBoss.GetBulletEnemies().Where(e => e).Count() > 3;


    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _oresterBoss = bossBase as OresterBoss;
        SmashHash = Animator.StringToHash(_smashHash);
    }


    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
       
        _oresterBoss.SkillIndex++;
        
        // The turn takes a third of _moveTime, about 0.39 s at 1.16, while the jump is awaited as
        // two 0.58 s halves on either side of the sorting-order change.
        BossWatch.SetWatchDir(Direction, _moveTime / 3, ease: Ease.Linear);
        BossAnimator.SetTrigger(SmashHash);
        await UniTask.Delay((int)(_startDelay * 1000), cancellationToken: cancellationToken);
         await UniTask.WaitForSeconds(_moveTime / 2, cancellationToken: cancellationToken);
         BossBase.SetSortingOrder(1);
         await UniTask.WaitForSeconds(_moveTime / 2, cancellationToken: cancellationToken);
         BossMove.StopMove();
         await UniTask.Delay((int)(MoveAndDelayTime * 1000), cancellationToken: cancellationToken);
         OnSmash();
         SpawnSkillEffect1();
         PlaySmashSound();
         // The sorting order was raised to 1 for the second half of the jump and goes back to 0 on
         // landing.
         BossBase.SetSortingOrder(0);
         await UniTask.WaitForSeconds(StopTime, cancellationToken: cancellationToken);
         if (cancellationToken.IsCancellationRequested)
         {
             return;  
         }
         StopSkill();
    }

    protected override void OnSmash()
    {
        base.OnSmash();
        _oresterBoss.SetState(OresterBoss.OresterState.Spin);
        BossMove.StopMove();
    }
}
