/*
 * Marks the ground under the closest targets and then has the Sorcerer boss spawn floor attacks
 * there. Skill fires the Rifle trigger and turns the boss's watch toward Direction. The async
 * OnAttack chooses how many targets to hit and starts one spawn per target, 50 ms apart. It then
 * waits 500 ms, fires RifleEnd, waits another 500 ms and stops the skill. Each spawn shows a
 * circular warning area and, after Data.AttackSpeed seconds, calls the Sorcerer's
 * SpawnFloorAttack.
 */
using Cysharp.Threading.Tasks;
using System.Threading;
using ZLinq;

using UnityEngine;

public class BossSkill_FloorAttack : BossSkillHolder
{
    private static readonly int RifleHash = Animator.StringToHash("Rifle");
    private static readonly int RifleEndHash = Animator.StringToHash("RifleEnd");

    private Sorcerer _sorcerer = null;

    /// <summary>
    /// Passed to the Sorcerer together with Data.Id to identify the floor attack to spawn.
    /// </summary>
    [SerializeField] private uint _id;
    
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);

        // The as cast gives null when the boss is not a Sorcerer. Spawning needs a Sorcerer boss.
        _sorcerer = bossBase as Sorcerer;
    }

    public override void StopSkill()
    {
        base.StopSkill();
    }

    public override void OnAttack()
    {
        base.OnAttack();
    }

    protected override async UniTask OnAttack(CancellationToken cancellationToken)
    {
        var targets =
            EntityManager.Instance.GetCloseTargets(BossBase.CurrentEntity, Data.SkillTargetType);

        int attackCount = (int)Data.AttackValue;

        // If AttackCount is zero or less, exactly AttackValue targets are used.
        if (Data.AttackCount > 0)
        {
            // The int Random.Range excludes its upper bound, so the +1 makes the count inclusive.
            // For example, AttackValue 2 and AttackCount 4 give 2, 3 or 4.
            attackCount = UnityEngine.Random.Range((int)Data.AttackValue, (int)Data.AttackCount + 1);
        }

        for (int i = 0; i < attackCount; i++)
        {
            if (targets.Count() <= i)
                break;

            var target = targets[i];

            Vector2 pos = target.transform.position;

            // Not awaited, so each spawn's AttackSpeed delay runs alongside the loop. The spawns
            // use destroyCancellationToken, so they still land after the skill stops and end only
            // when this object is destroyed.
            SpawnFloorAttack(pos).Forget();
            
            await UniTask.Delay(50, cancellationToken: SkillCancellationTokenSource.Token);
        }
        
        await UniTask.Delay(500, cancellationToken: SkillCancellationTokenSource.Token);
        BossAnimator.SetTrigger(RifleEndHash);
        
        await UniTask.Delay(500, cancellationToken: SkillCancellationTokenSource.Token);
        StopSkill();
    }

    protected async UniTask SpawnFloorAttack(Vector2 pos)
    {
        WarningRange warningRange =
            WarningRangeManager.Instance.GetWarningRange(WarningType.Circle, pos, pos, Data.AttackSpeed, SkillScale / 2);

        
        WarningRangeManager.Instance.SpawnWarningRange(warningRange);
        await UniTask.WaitForSeconds(Data.AttackSpeed, cancellationToken: destroyCancellationToken);
        
        _sorcerer.SpawnFloorAttack(pos, _id, Data.Id);
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(RifleHash);
        
        BossWatch.SetWatchDir(Direction);
        return UniTask.CompletedTask;
    }
}
