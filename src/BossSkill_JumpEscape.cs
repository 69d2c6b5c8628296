/*
 * Moves the wall boss to a point 10 units above the center of WorldBound, with the move animation
 * on and the boss facing the way it travels. Once it arrives it ends the attack: the boss jumps
 * far above the center, the wall boss goes back to its normal state and the skill stops. The
 * travel time grows with the distance, so the boss always covers the trip at the same speed.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class BossSkill_JumpEscape : BossSkillHolder
{
    public static readonly int JumpEscape = Animator.StringToHash("JumpEscape");
    private WallBoss _wallBoss;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // For a boss that is not a WallBoss this is null, and Skill then returns at once.
        _wallBoss = bossBase as WallBoss;
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        BossAnimator.SetBool(global::BossMove.IsMove, true);
        if (_wallBoss == null || _wallBoss.WallBossController == null)
        {
            return;
        }

        var escapePoint = (Vector3)(WorldBound.Center + Vector2.up * 10);
        var distance = Vector2.Distance(CurrentEntity.transform.position, escapePoint);
        // Each unit of distance takes 0.17 s, so a boss 20 units away takes 3.4 s.
        var moveTime = distance * 0.17f;
        // This runs without being awaited. The wait below uses the same moveTime, so the move
        // animation stops when the boss arrives.
        BossMove.MoveToTargetTimeAsync(escapePoint, moveTime, cancellationToken).Forget();

        var direction = (escapePoint - CurrentEntity.transform.position).normalized;
        BossWatch.SetWatchDir(direction);
        await UniTask.WaitForSeconds(moveTime, cancellationToken: cancellationToken);
        BossAnimator.SetBool(global::BossMove.IsMove, false);

        OnAttackEnd();
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
    }

    protected async UniTask WaitOnAttack(float length, float attackTime, float speedMultiplier)
    {
        if (SkillCancellationTokenSource == null)
        {
            return;
        }

        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);
        var escapePoint = (Vector3)WorldBound.Center;
        BossMove.MoveToTargetTimeAsync(escapePoint + Vector3.up * 20, 0.8f, SkillCancellationTokenSource.Token)
            .Forget();
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        // A duration of 0 puts the boss 100 units above the center right away.
        BossMove.MoveToTargetTimeAsync(WorldBound.Center + Vector2.up * 100, 0f, SkillCancellationTokenSource.Token)
            .Forget();

        if (_wallBoss != null)
        {
            _wallBoss.SetStateNormal();
        }

        StopSkill();
    }
}
