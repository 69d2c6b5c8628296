/*
 * Fires a line of floor strikes from the boss toward each of the nearest Data.AttackValue targets,
 * for a Sorcerer boss. Skill raises the Rifle trigger and faces Direction. OnAttack then places
 * Data.AttackCount strikes per line, 50 ms apart. Each strike is first shown as a circular warning
 * and lands Data.AttackSpeed seconds later through SpawnFloorAttack. After the lines it pauses,
 * raises RifleEnd, pauses again and calls StopSkill.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using ZLinq;

public class BossSkill_FloorLineAttack : BossSkillHolder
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

        for (int i = 0; i < Data.AttackValue; i++)
        {
            // Stops when fewer targets exist than Data.AttackValue, so indexing never runs past
            // the array.
            if (targets.Count() <= i)
                break;

            Entity target = targets[i];
            Vector2 dir = target.transform.position - CurrentEntity.transform.position;
            dir.Normalize();

            for (int j = 0; j < Data.AttackCount; j++)
            {
                // Steps of SkillScale/2 start one step out from the boss. With SkillScale 2 and
                // dir (0,1), j=0 gives offset (0,1) and j=2 gives (0,3), which GetPosition
                // squashes to (0,0.7) and (0,2.1). Circles of radius SkillScale/2 spaced that far
                // apart overlap.
                Vector3 pos =
                    CurrentEntity.transform.position + GetPosition(dir * (j + 1) * SkillScale / 2f);
                SpawnFloorAttack(pos).Forget();

                // The 50 ms gap makes the line appear to travel outward instead of appearing all
                // at once; the skill token cancels it here.
                await UniTask.Delay(50, cancellationToken: SkillCancellationTokenSource.Token);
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

        await UniTask.WaitForSeconds(Data.AttackSpeed, cancellationToken: destroyCancellationToken);
        _sorcerer.SpawnFloorAttack(pos, _id, Data.Id);
    }

    /// <summary>
    /// Scales only the vertical component by 0.7, so strikes running up or down cover less world
    /// distance than sideways ones.
    /// </summary>
    private Vector3 GetPosition(Vector2 pos)
    {
        return new Vector2(pos.x, pos.y * 0.7f);
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(RifleHash);
        BossWatch.SetWatchDir(Direction);
        return UniTask.CompletedTask;
    }
}
