/*
 * Spreads four strike trails from the boss along fixed directions, repeating the pattern once for
 * each of the nearest Data.AttackValue targets, for a Sorcerer boss. Skill raises Rifle and faces
 * Direction. OnAttack places four warned points per step, and SpawnFloorAttack lands each after
 * Data.AttackSpeed seconds. It ends with a 500 ms pause, the RifleEnd trigger and a 2000 ms pause
 * before StopSkill.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using ZLinq;

public class BossSkill_FloorLineQuadAttack : BossSkillHolder
{
    private static readonly int RifleHash = Animator.StringToHash("Rifle");
    private static readonly int RifleEndHash = Animator.StringToHash("RifleEnd");

    private Sorcerer _sorcerer;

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

        // Targets only decide how many passes run; the trails themselves are not aimed at them.
        for (int i = 0; i < Data.AttackValue; i++)
        {
            if (targets.Count() <= i)
                break;

            Vector2 dir = targets[i].transform.position - CurrentEntity.transform.position;
            dir.Normalize();

            for (int j = 0; j < Data.AttackCount; j++)
            {
                for (int k = 0; k < 4; k++)
                {
                    // Turns of 0, 90, 180 and 270 degrees send local (x, y) to (x, y), (-y, x),
                    // (-x, -y) and (y, -x). The trails therefore run up, left, down and right,
                    // each bent sideways by _curve.
                    Quaternion rotation = Quaternion.Euler(0, 0, 90 * k);
                    float value = j / (Data.AttackCount - 1f);
                    // Step j sits j*SkillScale/2 out. With SkillScale 2, j=2 and a curve value of
                    // 0.5, k=0 gives offset (1,2), squashed to (1,1.4), and k=1 gives (-2,1),
                    // squashed to (-2,0.7).
                    Vector3 pos =
                        CurrentEntity.transform.position
                        + GetPosition(rotation * new Vector2(_curve.Evaluate(value) * SkillScale, j * SkillScale / 2f));

                    WarningRange warningRange =
                        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange( //경고 범위 표시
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

                    SpawnFloorAttack(pos).Forget();
                }

                // The pause comes after all four points, so the four trails advance together, 50
                // ms per step.
                await UniTask.Delay(50, cancellationToken: SkillCancellationTokenSource.Token);
            }
        }

        await UniTask.Delay(500, cancellationToken: SkillCancellationTokenSource.Token);
        BossAnimator.SetTrigger(RifleEndHash);
        await UniTask.Delay(2000, cancellationToken: SkillCancellationTokenSource.Token);

        StopSkill();
    }

    private Vector3 GetPosition(Vector2 pos)
    {
        return new Vector2(pos.x, pos.y * 0.7f);
    }

    protected async UniTask SpawnFloorAttack(Vector2 pos)
    {
        await UniTask.WaitForSeconds(Data.AttackSpeed, cancellationToken: destroyCancellationToken);
        // Needs a Sorcerer boss; _sorcerer is null otherwise and the strike cannot be spawned.
        _sorcerer.SpawnFloorAttack(pos, _id, Data.Id);
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(RifleHash);
        BossWatch.SetWatchDir(Direction);
        return UniTask.CompletedTask;
    }
}
