/*
 * Drops repeated floor strikes onto each nearby target's position in turn, for a Sorcerer boss.
 * Skill raises the Rifle trigger and turns the boss toward Direction. The awaited OnAttack then
 * walks the targets. For each strike, SpawnFloorAttack shows a circular warning and,
 * Data.AttackSpeed seconds later, asks the Sorcerer to create the strike. After the last target it
 * pauses, raises RifleEnd, pauses again and calls StopSkill.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using ZLinq;

public class BossSkill_FloorFollowAttack : BossSkillHolder
{
    private static readonly int RifleHash = Animator.StringToHash("Rifle");
    private static readonly int RifleEndHash = Animator.StringToHash("RifleEnd");

    private Sorcerer _sorcerer;

    [SerializeField]
    private uint _id;

    public override void Init(
        BossBase bossBase,
        BossMove bossMove,
        BossWatch bossWatch,
        CustomNetworkAnimator animator
    )
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // The boss must be a Sorcerer; otherwise the cast yields null and every delayed strike
        // fails when it reaches _sorcerer.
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
        //보스 위치 기준 골라 공격
        Entity[] targets = MonoSingleton<EntityManager>.Instance.GetCloseTargets(
            BossBase.CurrentEntity,
            Data.SkillTargetType
        );

        // Every returned target is attacked, Data.AttackCount times each. With AttackCount 3 and
        // AttackSpeed 0.5, a target's position is sampled at 0, 0.5 and 1 seconds, so a moving
        // target is chased.
        foreach (Entity target in targets)
        {
            for (int i = 0; i < Data.AttackCount; i++)
            {
                // Only a LivingEntity can end its run early; once it is dead the loop skips to the
                // next target without waiting.
                if (target is LivingEntity { IsDead: true })
                    break;

                Vector2 position = target.transform.position;
                SpawnFloorAttack(position).Forget();
                await UniTask.WaitForSeconds(
                    Data.AttackSpeed,
                    cancellationToken: SkillCancellationTokenSource.Token
                );
            }
        }

        await UniTask.Delay(500, cancellationToken: SkillCancellationTokenSource.Token);
        BossAnimator.SetTrigger(RifleEndHash);
        await UniTask.Delay(500, cancellationToken: SkillCancellationTokenSource.Token);

        StopSkill();
    }

    protected async UniTask SpawnFloorAttack(Vector2 pos)
    {
        WarningRange warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange( //경고 범위 표시
            WarningType.Circle,
            pos,
            pos,
            Data.AttackSpeed,
            SkillScale / 2f,
            false,
            0.5f,
            false
        );
        NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);

        // Waits on destroyCancellationToken rather than the skill token, so a strike that is
        // already warned still lands if the skill's own waits are cancelled.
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
