/*
 * Each slap moves the fist over _readyTime to one end of a sideways line through the target while
 * a square warning shows that line. It then turns on the continuous range attack, tweens to the
 * other end over _sweepTime, turns the attack off and rests _stopTime. Skill repeats this
 * SlapCount times while the target lives, then StopSkill halts the move and turns the attack off
 * if it is still on.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

/// <summary>
/// A fist's slap, driven by the both-hand coordinator: the fist moves beside the target and sweeps
/// across it, hitting everything on the way. The sweep runs away from the spot set by
/// SetNotIncludePosition, where the other hand is striking.
/// </summary>
public class ControllableSlap : ControllableSkillHolder
{
    private static readonly int SlapHash = Animator.StringToHash("Slap");
    [SerializeField] protected int SlapCount = 1;
    [SerializeField] private float _readyTime = 0.5f;
    [SerializeField] private float _sweepTime = 0.4f;
    [SerializeField] private float _stopTime = 0.3f;
    [SerializeField] private float _sweepHalfLength = 3f;
    [SerializeField] private float _attackRange = 1.5f;
    [SerializeField] private float _floorAngle = 60f;

    public Action<bool> OnGroundedChange;
    private Vector2? _notIncludePosition;

    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    /// <summary>
    /// Example at the defaults: (0.5 + 0.4 + 0.3) × 1 = 1.2 s, or 2.4 s with two slaps.
    /// </summary>
    public override float SkillDuration => (_readyTime + _sweepTime + _stopTime) * SlapCount;

    public void SetNotIncludePosition(Vector3 position)
    {
        _notIncludePosition = position;
    }

    public override void StopSkill()
    {
        base.StopSkill();
        BossMove.StopMove();
        // A stop in mid-sweep would otherwise leave the range attack running.
        if (IsAttackingUpdate)
        {
            RpcAttackInRangeUpdate(_attackRange, false, YRatio);
        }
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        for (int i = 0; i < SlapCount; i++)
        {
            // Checked before each slap, so a target that dies mid-skill ends it early.
            if (Target == null || Target is LivingEntity { IsDead: true })
            {
                break;
            }
            await SlapOnce(cancellationToken);
        }
        StopSkill();
    }

    private async UniTask SlapOnce(CancellationToken cancellationToken)
    {
        Vector2 target = Target.transform.position;
        // Sweeps sideways; it starts on the side of the other hand's spot and moves away from it.
        float side = _notIncludePosition is { } excluded && excluded.x > target.x ? 1f : -1f;
        // With no spot set, the sweep starts on the boss's own side of the target. Example: target
        // x 0, spot x 2 and half length 3 give a start at x 3 and an end at x -3.
        if (_notIncludePosition == null && BossBase.transform.position.x > target.x) side = 1f;
        Vector2 start = WorldBound.Clamp(target + Vector2.right * side * _sweepHalfLength, _attackRange);
        Vector2 end = WorldBound.Clamp(target - Vector2.right * side * _sweepHalfLength, _attackRange);
        Direction = (end - start).normalized;
        // If both ends clamp to one point the direction would be zero, so the fist faces right.
        if (Direction == Vector2.zero) Direction = Vector2.right;

        BossAnimator.SetTrigger(SlapHash);
        OnGroundedChange?.Invoke(false);
        BossWatch.SetWatchDir(Direction, _readyTime, Ease.Linear);
        // The warning lasts _readyTime, so it disappears as the sweep begins.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.SquareMiddle, start, end,
            _readyTime, _attackRange, true, 0.5f, false, 0, CurrentEntity);
        BossMove.MoveToTarget(start, _readyTime, Ease.InOutCubic);
        await UniTask.WaitForSeconds(_readyTime, cancellationToken: cancellationToken);

        OnGroundedChange?.Invoke(true);
        AttackedEntity.Clear();
        RpcAttackInRangeUpdate(_attackRange, true, YRatio);
        RpcPlaySlapSound();
        BossMove.MoveToTarget(end, _sweepTime, Ease.OutCubic);
        await UniTask.WaitForSeconds(_sweepTime, cancellationToken: cancellationToken);
        // The attack covers only the sweep, not the rest that follows it.
        RpcAttackInRangeUpdate(_attackRange, false, YRatio);
        await UniTask.WaitForSeconds(_stopTime, cancellationToken: cancellationToken);
    }

    [ClientRpc]
    private void RpcPlaySlapSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Fist_Dash,
            Position = BossBase.transform.position,
            Volume = 0.5f,
            MinDistance = 5f,
            MaxDistance = 20f
        });
    }
}
