/*
 * Skill goes through three timed phases: a ready phase (warning area, lift, glide to start), a
 * sweep with the range attack switched on, and a rest, ending in StopSkill. StopSkill also
 * switches the range attack off when the skill is cut short mid-sweep, so no hitbox stays live.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

/// <summary>
/// The fist moves beside its target and sweeps across it, hitting everything on the way, then rests.
/// OnGroundedChange reports the lift before the sweep and the return to the ground.
/// </summary>
public class MrFist_Slap : BossSkillHolder
{
    private static readonly int SlapHash = Animator.StringToHash("Slap");
    /// <summary>
    /// Length of the ready phase; the warning area, the watch turn and the glide to start all use
    /// it.
    /// </summary>
    [SerializeField] private float _readyTime = 0.5f;
    [SerializeField] private float _sweepTime = 0.4f;
    [SerializeField] private float _stopTime = 0.5f;
    [SerializeField] private float _sweepHalfLength = 3f;
    [SerializeField] private float _attackRange = 1.5f;

    private MrFistWatch _mrFistWatch;
    /// <summary>
    /// Raised with false as the ready phase begins and with true as the sweep begins.
    /// </summary>
    public Action<bool> OnGroundedChange;

    public override int PhaseCondition => BossBase.CurrentPhase;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _mrFistWatch = bossWatch as MrFistWatch;
    }

    public override void StopSkill()
    {
        base.StopSkill();
        BossMove.StopMove();
        if (IsAttackingUpdate)
        {
            RpcAttackInRangeUpdate(_attackRange, false, _mrFistWatch.YRatio);
        }
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        if (Target == null)
        {
            StopSkill();
            return;
        }
        Vector2 target = Target.transform.position;
        // Start lies on the boss's own side of the target and end on the far side. With the boss
        // at x 10 and the target at x 4, start is x 7 and end is x 1 before clamping.
        float side = BossBase.transform.position.x > target.x ? 1f : -1f;
        Vector2 start = WorldBound.Clamp(target + Vector2.right * side * _sweepHalfLength, _attackRange);
        Vector2 end = WorldBound.Clamp(target - Vector2.right * side * _sweepHalfLength, _attackRange);
        Direction = (end - start).normalized;
        // Start and end can clamp to the same point, which would leave a zero direction.
        if (Direction == Vector2.zero) Direction = Vector2.right;

        BossAnimator.SetTrigger(SlapHash);
        OnGroundedChange?.Invoke(false);
        BossWatch.SetWatchDir(Direction, _readyTime, Ease.Linear);
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.SquareMiddle, start, end,
            _readyTime, _attackRange, true, 0.5f, false, 0, CurrentEntity);
        BossMove.MoveToTarget(start, _readyTime, Ease.InOutCubic);
        await UniTask.WaitForSeconds(_readyTime, cancellationToken: cancellationToken);

        OnGroundedChange?.Invoke(true);
        // Clears the record of entities already hit, so this sweep starts from none.
        AttackedEntity.Clear();
        RpcAttackInRangeUpdate(_attackRange, true, _mrFistWatch.YRatio);
        BossMove.MoveToTarget(end, _sweepTime, Ease.OutCubic);
        await UniTask.WaitForSeconds(_sweepTime, cancellationToken: cancellationToken);
        // The hitbox closes before the rest phase, so the resting fist does no harm.
        RpcAttackInRangeUpdate(_attackRange, false, _mrFistWatch.YRatio);
        await UniTask.WaitForSeconds(_stopTime, cancellationToken: cancellationToken);
        StopSkill();
    }
}
