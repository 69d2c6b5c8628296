/*
 * Sends a pair of mirrored strike trails from the boss toward each of the nearest Data.AttackValue
 * targets, for a Sorcerer boss. Skill raises the Rifle trigger and faces Direction. OnAttack
 * builds each trail in the target's frame, where y advances along the line and x is a sideways
 * spread read from _curve, then rotates it toward the target. Both points of a step get their
 * warning at once, and SpawnFloorAttack lands them Data.AttackSpeed seconds later. After all steps
 * it pauses, raises RifleEnd, pauses and stops the skill.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using ZLinq;

public class BossSkill_FloorLineDoubleAttack : BossSkillHolder
{
    private static readonly int RifleHash = Animator.StringToHash("Rifle");
    private static readonly int RifleEndHash = Animator.StringToHash("RifleEnd");

    private Sorcerer _sorcerer;

    /// <summary>
    /// Sideways spread of the pair, sampled from 0 at the first step to 1 at the last and
    /// multiplied by SkillScale.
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
            // Ends the outer loop once targets run out, so fewer targets than Data.AttackValue
            // just means fewer pairs of trails.
            if (targets.Count() <= i)
                break;

            Vector2 dir = targets[i].transform.position - CurrentEntity.transform.position;
            // Rotates local +y onto the target direction. For a target straight to the right,
            // local (1,2) becomes (2,-1) and (-1,2) becomes (2,1); GetPosition then squashes these
            // to (2,-0.7) and (2,0.7).
            Quaternion rotation = Quaternion.FromToRotation(Vector2.up, dir);
            dir.Normalize();

            for (int j = 0; j < Data.AttackCount; j++)
            {
                // With AttackCount 5, value runs 0, 0.25, 0.5, 0.75, 1, so the last step samples
                // the curve's end.
                float value = j / (Data.AttackCount - 1f);
                // The pair differ only in the sign of the sideways offset, so they sit mirrored
                // about the line to the target. Step j lies j*SkillScale/2 along that line, with
                // the first step level with the boss.
                Vector3 pos1 =
                    CurrentEntity.transform.position
                    + GetPosition(rotation * new Vector2(_curve.Evaluate(value) * SkillScale, j * SkillScale / 2f));
                Vector3 pos2 =
                    CurrentEntity.transform.position
                    + GetPosition(
                        rotation * new Vector2(-_curve.Evaluate(value) * SkillScale, j * SkillScale / 2f)
                    );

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

                // One pause per step, after both sides are queued, so the two trails grow
                // together.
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
        // Only delays and spawns; the caller shows the warning. It waits on
        // destroyCancellationToken, so cancelling the skill token does not stop a strike already
        // queued.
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
