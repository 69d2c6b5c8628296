/*
 * Runs a boss attack that repeatedly leaps at the current target, lands with an area hit, then
 * fires two rings of lightning around the landing point. Skill drives each jump: it triggers the
 * smash animation, waits, turns off the root collider on clients, moves the boss toward the target
 * (capped at a maximum distance) under a warning circle, then hits everything in range and plays
 * effects and sound. Init must run before Skill so SmashHash and the BatteryBoss reference are
 * set. StopSkill restores the collider, stops movement and points CalculateCenter back at the
 * boss, and runs on the no-target exits and after the loop. OnGroundedChange reports false at
 * takeoff and true on landing.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan;
using Mirror;
using UnityEngine;

public class BossSkill_BatteryJump : BossSkillHolder
{
    [SerializeField] private GameObject _skillEffectPrefab;
    [SerializeField] private float _startDelay;
    /// <summary>
    /// Vertical scale for the hit area and warning circle; with the default 60 degrees, cos 60 =
    /// 0.5, so the circle is half as tall as it is wide.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    public event System.Action<bool> OnGroundedChange;
    [SerializeField] private float _attackRange = 1.5f;
    [SerializeField] private List<ParticleSystem> _skillParticles = new();
    private BatteryBoss _batteryBoss;
    [SerializeField] private int _smashCount = 3;
    [SerializeField] private string _smashHash = "Smash";
    protected int SmashHash;
    [SerializeField] private float _maxSmashDistance = 5f;
    [SerializeField] private float _floorAngle = 60f;

    [SerializeField] private float _lightningWarningTime = 0.5f;
    [SerializeField] private float _secLightningWarningTime = 0.3f;
    [SerializeField] private float _lightningDist = 1.7f;
    [SerializeField] private float _secLightningDist = 1.5f;
    [SerializeField] private int _lightningCount = 8;
    [SerializeField] private int _secLightningCount = 12;
    [SerializeField] private float _moveTime = 1.16f;
    [SerializeField] private float _stopTime = 0.54f;
    [SerializeField] private float _moveAndDeleyTime;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        SmashHash = Animator.StringToHash(_smashHash);
        // Skill depends on GetTargetEntity and ShotLightning, so any other boss type fails here
        // with an exception.
        _batteryBoss = bossBase as BatteryBoss ??
                       throw new System.NullReferenceException(
                           "BatteryBoss is null. Ensure that the bossBase is of type BatteryBoss.");
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, _attackRange);
    }

    public override void StopSkill()
    {
        RpcActiveRootCollider(true);
        BossMove.StopMove();
        base.StopSkill();
        BossBase.CalculateCenter = BossBase.transform;
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        Target = _batteryBoss.GetTargetEntity();
        if (Target == null)
        {
            StopSkill();
            return;
        }

        Direction = (Target.transform.position - transform.position).normalized;
        BossWatch.SetWatchDir(Direction, _moveTime / 3);
        for (var i = 0; i < _smashCount; i++)
        {
            // A dead living target ends the jumps early and falls through to the collider restore
            // and StopSkill below.
            if (Target is LivingEntity { IsDead: true }) break;
            OnGroundedChange?.Invoke(false);
            BossAnimator.SetTrigger(SmashHash);

            // Seconds are converted to whole milliseconds, so fractions below 1 ms are truncated.
            await UniTask.Delay((int)(_startDelay * 1000), cancellationToken: cancellationToken);
            // The collider stays off while airborne and is re-enabled at the end of the method or
            // in StopSkill.
            RpcActiveRootCollider(false);

            if (Target == null)
            {
                // StopSkill runs here before returning, as it does at the end of the method.
                StopSkill();
                return;
            }

            Vector3 targetPosition = Target.transform.position;
            Direction = (targetPosition - transform.position).normalized;
            // Distance is measured in 2D. Example: a target 8 units away with _maxSmashDistance 5
            // gives a landing point 5 units along Direction.
            if (Vector2.Distance(targetPosition, transform.position) > _maxSmashDistance)
            {
                targetPosition = transform.position + (Vector3)Direction * _maxSmashDistance;
            }

            BossMove.MoveToTarget(targetPosition, _moveTime, Ease.Linear);
            BossWatch.SetWatchDir(Direction, _moveTime / 3);
            // The warning lasts the whole flight plus the landing delay, so it clears about when
            // the hit lands.
            WarningRangeManager.Instance.GetWarningRange(WarningType.CircleMiddle, BossBase.transform.position,
                targetPosition, _moveTime + _moveAndDeleyTime, _attackRange, true, YRatio, false, 0, CurrentEntity);

            // The flight wait is split in half so the sorting order rises at mid-jump, and it is
            // lowered again after impact.
            await UniTask.WaitForSeconds(_moveTime / 2, cancellationToken: cancellationToken);
            BossBase.SetSortingOrder(1);
            await UniTask.WaitForSeconds(_moveTime / 2, cancellationToken: cancellationToken);
            BossMove.StopMove();
            await UniTask.Delay((int)(_moveAndDeleyTime * 1000), cancellationToken: cancellationToken);
            OnGroundedChange?.Invoke(true);
            RpcAttackInRange(_attackRange, default, YRatio, true);
            OnSmash();
            SpawnSkillEffect1();
            SoundManager.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.FistImpact,
                Position = BossBase.transform.position,
                Volume = 1f,
                MinDistance = 3f
            });
            BossBase.SetSortingOrder(0);
            await UniTask.WaitForSeconds(_stopTime, cancellationToken: cancellationToken);
            // On cancellation this returns without the cleanup calls that follow the loop.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            for (var j = 0; j < _lightningCount; j++)
            {
                // Points are spaced 360/count degrees apart around the landing spot; with 8 bolts
                // that is every 45 degrees at radius 1.7.
                Vector2 lightningPos = (Vector2)transform.position + Vector2.up.RotateZ(360f / _lightningCount * j) * _lightningDist;
                _batteryBoss.ShotLightning(lightningPos, this, _lightningWarningTime);
            }
            await UniTask.WaitForSeconds(_lightningWarningTime, cancellationToken: cancellationToken);
            for (var j = 0; j < _secLightningCount; j++)
            {
                // The outer ring sits at radius _lightningDist + _secLightningDist (3.2 by
                // default), 12 bolts 30 degrees apart, after the inner ring's warning has passed.
                Vector2 lightningPos = (Vector2)transform.position + Vector2.up.RotateZ(360f / _secLightningCount * j) * (_lightningDist + _secLightningDist);
                _batteryBoss.ShotLightning(lightningPos, this, _secLightningWarningTime);
            }
            await UniTask.WaitForSeconds(_secLightningWarningTime, cancellationToken: cancellationToken);
        }

        RpcActiveRootCollider(true);
        StopSkill();
    }

    protected virtual void OnSmash()
    {
    }

    [ClientRpc]
    private void RpcActiveRootCollider(bool active)
    {
        // An entity without a root collider is left unchanged.
        if (CurrentEntity.RootCollider != null)
            CurrentEntity.RootCollider.enabled = active;
    }

    [ClientRpc]
    private void SpawnSkillEffect1()
    {
        // As a ClientRpc, the shake, effect and particles play on each client.
        MonoSingleton<ShakeCamera>.Instance.GoShake(time: 2.5f, power: 0.5f);
        if (_skillEffectPrefab != null)
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_skillEffectPrefab,
                BossBase.transform.position);
        foreach (var particle in _skillParticles)
        {
            particle.Play();
        }
    }
}
