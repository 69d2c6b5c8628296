/*
 * Throws two mirrored trails of floor strikes out from the boss toward each of the nearest
 * Data.AttackValue targets, for a Sorcerer boss. Skill raises the Rifle trigger and faces
 * Direction. OnAttack lays each trail out in local space, with y stepping toward the target and x
 * taken from _curve, and then rotates it into place. Each step warns both points at once;
 * SpawnFloorAttack lands them after Data.AttackSpeed seconds. It finishes with a pause, the
 * RifleEnd trigger, another pause and StopSkill.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using ZLinq;

public class BossSkill_FloorLineTripleAttack : BossSkillHolder
{
    private static readonly int RifleHash = Animator.StringToHash("Rifle");
    private static readonly int RifleEndHash = Animator.StringToHash("RifleEnd");

    private Sorcerer _sorcerer;

    /// <summary>
    /// Sideways distance of each trail from the centre line, read from 0 to 1 across the steps and
    /// scaled by SkillScale.
    /// </summary>
    [SerializeField]
    private AnimationCurve _curve;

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
        Entity[] targets = MonoSingleton<EntityManager>.Instance.GetCloseTargets(
            BossBase.CurrentEntity,
            Data.SkillTargetType
        );

        for (int i = 0; i < Data.AttackValue; i++)
        {
            // Fewer targets than Data.AttackValue simply ends the loop early instead of indexing
            // past the array.
            if (targets.Count() <= i)
                break;

            Vector2 dir = targets[i].transform.position - CurrentEntity.transform.position;
            // Maps local +y onto the target direction. For a target straight to the left the turn
            // is +90 degrees, so local (1,2) becomes (-2,1) and (-1,2) becomes (-2,-1), squashed
            // to (-2,0.7) and (-2,-0.7).
            Quaternion rotation = Quaternion.FromToRotation(Vector2.up, dir);
            dir.Normalize();

            for (int j = 0; j < Data.AttackCount; j++)
            {
                // With AttackCount 3, value is 0, 0.5 and 1, so the first step reads the curve's
                // start and the last its end.
                float value = j / (Data.AttackCount - 1f);
                // Mirroring is done by negating only the curve offset; step j lies j*SkillScale/2
                // along the line, starting level with the boss.
                Vector3 pos1 =
                    CurrentEntity.transform.position
                    + GetPosition(rotation * new Vector2(_curve.Evaluate(value) * SkillScale, j * SkillScale / 2f));
                Vector3 pos2 =
                    CurrentEntity.transform.position
                    + GetPosition(rotation * new Vector2(-_curve.Evaluate(value) * SkillScale, j * SkillScale / 2f));

                WarningRange warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange( //경고 범위 표시
                    WarningType.Circle,
                    pos1,
                    pos1,
                    Data.AttackSpeed,
                    SkillScale / 2f,
                    false,
                    0.5f,
                    false
                );
                NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);

                SpawnFloorAttack(pos1).Forget();

                warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange( //경고 범위 표시
                    WarningType.Circle,
                    pos2,
                    pos2,
                    Data.AttackSpeed,
                    SkillScale / 2f,
                    false,
                    0.5f,
                    false
                );
                NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);

                SpawnFloorAttack(pos2).Forget();

                // Both sides are queued before this 50 ms pause, so the two trails extend in step.
                await UniTask.Delay(50, cancellationToken: SkillCancellationTokenSource.Token);
            }
        }

        await UniTask.Delay(500, cancellationToken: SkillCancellationTokenSource.Token);
        BossAnimator.SetTrigger(RifleEndHash);
        await UniTask.Delay(500, cancellationToken: SkillCancellationTokenSource.Token);

        StopSkill();
    }

    private Vector3 GetPosition(Vector2 pos)
    {
        return new Vector2(pos.x, pos.y * 0.7f);
    }

    protected async UniTask SpawnFloorAttack(Vector2 pos)
    {
        // Uses destroyCancellationToken, so a queued strike is not stopped by cancelling the skill
        // token; the warning is shown by the caller.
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
