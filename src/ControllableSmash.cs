/*
 * Triggers the animation once and waits _startDelay. Then, for each slam, it picks a landing from
 * the current positions, shows a circle warning and tweens the fist there over _moveTime. It
 * pauses, hits the ellipse and rests _stopTime. The loop stops early when the target is gone or
 * dead, and StopSkill halts the move and resets the drawing order. OnGroundedChange reports
 * leaving the ground at each takeoff and landing after each slam.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

/// <summary>
/// A fist's slam, driven by the both-hand coordinator: it leaps at the target and slams SmashCount
/// times. The landing is kept clear of the spot set by SetNotIncludePosition, where the other hand
/// is striking.
/// </summary>
public class ControllableSmash : ControllableSkillHolder
{
    private static readonly int SmashHash = Animator.StringToHash("Smash");
    [SerializeField] protected int SmashCount = 1;
    [SerializeField] private float _startDelay = 0.2f;
    [SerializeField] private float _moveTime = 1.16f;
    [SerializeField] private float _moveAndDelayTime = 0.2f;
    [SerializeField] private float _stopTime = 0.3f;
    [SerializeField] private float _attackRange = 1.5f;
    [SerializeField] private float _maxSmashDistance = 5f;
    [SerializeField] private float _floorAngle = 60f;
    [SerializeField] private GameObject _skillEffectPrefab;

    public Action<bool> OnGroundedChange;
    private Vector2? _notIncludePosition;

    /// <summary>
    /// Ellipse height-to-width ratio; 0.5 at the default 60 degrees.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    /// <summary>
    /// Example at the defaults: 0.2 + (1.16 + 0.2 + 0.3) × 1 = 1.86 s.
    /// </summary>
    public override float SkillDuration => _startDelay + (_moveTime + _moveAndDelayTime + _stopTime) * SmashCount;

    public void SetNotIncludePosition(Vector3 position)
    {
        _notIncludePosition = position;
    }

    public override void StopSkill()
    {
        base.StopSkill();
        BossMove.StopMove();
        BossBase.SetSortingOrder(0);
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(SmashHash);
        await UniTask.WaitForSeconds(_startDelay, cancellationToken: cancellationToken);
        for (int i = 0; i < SmashCount; i++)
        {
            if (Target == null || Target is LivingEntity { IsDead: true })
            {
                break;
            }
            // The landing is chosen again before every slam, since the target and the fist have
            // moved.
            await SmashOnce(GetLandingPosition(), cancellationToken);
        }
        StopSkill();
    }

    private Vector2 GetLandingPosition()
    {
        Vector2 from = BossBase.transform.position;
        Vector2 landing = Target.transform.position;
        if (Vector2.Distance(from, landing) > _maxSmashDistance)
        {
            // Example: a target 8 units away with a maximum of 5 gives a landing 5 units toward
            // it.
            landing = from + (landing - from).normalized * _maxSmashDistance;
        }
        // Pushed straight away from the other hand's spot until the slam no longer covers it.
        if (_notIncludePosition is { } excluded && Vector2.Distance(landing, excluded) < _attackRange * 2f)
        {
            // Example: with _attackRange 1.5 the two circles need 3 units between their centres,
            // so a landing 1 unit from the spot moves to 3 units from it on the same line.
            var away = landing - excluded;
            // A landing exactly on the spot has no direction, so it is pushed to the right.
            if (away == Vector2.zero) away = Vector2.right;
            landing = excluded + away.normalized * _attackRange * 2f;
        }
        // Clamping comes last, so it may move the landing back toward the spot.
        return WorldBound.Clamp(landing, _attackRange);
    }

    private async UniTask SmashOnce(Vector2 landing, CancellationToken cancellationToken)
    {
        Direction = (landing - (Vector2)BossBase.transform.position).normalized;
        // The direction is zero when the fist is already at the landing, so it faces right then.
        if (Direction == Vector2.zero) Direction = Vector2.right;
        BossWatch.SetWatchDir(Direction, _moveTime / 3, Ease.Linear);
        OnGroundedChange?.Invoke(false);
        // Shown for _moveTime + _moveAndDelayTime, until the hit lands.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.CircleMiddle, BossBase.transform.position,
            landing, _moveTime + _moveAndDelayTime, _attackRange, true, YRatio, false, 0, CurrentEntity);
        BossMove.MoveToTarget(landing, _moveTime, Ease.Linear);
        await UniTask.WaitForSeconds(_moveTime / 2, cancellationToken: cancellationToken);
        // Raised at mid-leap and lowered again at the hit.
        BossBase.SetSortingOrder(1);
        await UniTask.WaitForSeconds(_moveTime / 2, cancellationToken: cancellationToken);
        BossMove.StopMove();
        await UniTask.WaitForSeconds(_moveAndDelayTime, cancellationToken: cancellationToken);

        RpcAttackInRange(_attackRange, default, YRatio, true);
        RpcSmashEffect();
        BossBase.SetSortingOrder(0);
        OnGroundedChange?.Invoke(true);
        await UniTask.WaitForSeconds(_stopTime, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Runs on every client: camera shake, the optional effect and the stomp sound at the fist.
    /// </summary>
    [ClientRpc]
    private void RpcSmashEffect()
    {
        MonoSingleton<ShakeCamera>.Instance.GoShake(2.5f, 0.5f);
        if (_skillEffectPrefab != null)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_skillEffectPrefab, BossBase.transform.position);
        }
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Fist_Stomp,
            Position = BossBase.transform.position,
            Volume = 0.7f,
            MinDistance = 3f
        });
    }
}
