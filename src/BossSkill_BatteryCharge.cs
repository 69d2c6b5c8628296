/*
 * Runs a boss charge attack on the server. For a set number of rounds the boss runs to a spot
 * above or below its target, shows a warning strip, then dashes in a straight line, dropping
 * lightning strikes at fixed spacing. The target is whoever holds the consent or the plug item,
 * otherwise the boss's searched target. After SkillReset on the server, a background loop
 * refreshes the cached items and Target every 0.2 seconds. GetConsentAndPlug fills the _consent
 * and _plug fields that IsAttackable reads. Particle and sound playback reach clients through
 * ClientRpc methods.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class BossSkill_BatteryCharge : BossSkillHolder
{
    /// <summary>
    /// The trigger name is hashed once so each SetTrigger call avoids a string lookup.
    /// </summary>
    private static readonly int BodyCheckHash = Animator.StringToHash("BodyCheck");
    private BatteryBoss _batteryBoss;
    /// <summary>
    /// The distance travelled between consecutive lightning strikes during a dash.
    /// </summary>
    [SerializeField] private float _lightningStrikeMoveDistance = 0.5f;
    [SerializeField] private float _dashTime = 1f;
    [SerializeField] private float _dashDistance = 5f;
    [SerializeField] private float _warningTime = 0.5f;
    [SerializeField] private float _lightningStrikeDelay = 0.3f;
    [SerializeField] private int _chargeCount = 3;
    [SerializeField] private float comboDelay = 0.5f;

    /// <summary>
    /// Set to Time.time when the dash begins, and compared against _dashTime to end the per-frame
    /// dash loop.
    /// </summary>
    private float _dashStartTime;
    private Vector2 _dashStartPos;

    //공격 가능 범위
    [SerializeField] private float _xAttackAbleRange = 2f;
    /// <summary>
    /// Half-width and half-height of the rectangle around the target in which the boss picks its
    /// run-up spot.
    /// </summary>
    [SerializeField] private float _yAttackAbleRange = 4f;
    [SerializeField] private float _runSpeed = 3f;

    // 파티클 재생을 위한
    [SerializeField] private ParticleSystem _skillParticle;

    /// <summary>
    /// This needs both cached items, which only GetConsentAndPlug assigns, so it reads false until
    /// that method has run once.
    /// </summary>
    public override bool IsAttackable =>
        Target != null && _consent != null && _plug != null &&
        (_consent.Item.Holder != null || _plug.Item.Holder != null);

    private ConsentPlugItem _consent;
    private ConsentPlugItem _plug;


    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // Fails fast if the boss is of another type, since lightning and shock calls go through
        // _batteryBoss.
        _batteryBoss = bossBase as BatteryBoss ??
                       throw new NullReferenceException(
                           "BatteryBoss is null. Ensure that the bossBase is of type BatteryBoss.");
    }


    public override void SkillReset()
    {
        base.SkillReset();

        // Only the server starts the refresh loop; clients keep whatever Target they are given.
        if (!NetworkServer.active) return;

        // Started without awaiting. The loop ends when the boss's lifetime token cancels the wait,
        // or when GetConsentAndPlug throws.
        CheckPlayerLoop().Forget();
    }

    public override bool AttackTarget(Entity target, Vector2 pos = default)
    {
        // The damage receiver may sit on the target or on one of its parents.
        if (target.TryGetComponent(out IDamageTaker damageTaker) == false)
            damageTaker = target.GetComponentInParent<IDamageTaker>();
        if (damageTaker == null || BossBase.CurrentEntity.CanDamage(target) == false ||
            BossBase.CurrentEntity.CanAttack(target) == false) return false;
        Vector2 dir = (target.CenterPos - BossBase.CurrentEntity.CenterPos).normalized;
        // A non-zero pos replaces the boss center as the hit origin. A pos of exactly (0, 0)
        // counts as default and keeps the boss center.
        if (pos != default) dir = (target.CenterPos - pos).normalized;
        AttackEvent attackInfo = new AttackEventBuilder(BossBase.CurrentEntity, GetDamage)
            .SetTarget(target)
            .SetDirection(dir.normalized) //볼 방향으로 이펙트를 플레이 함
            .SetStrength(0f)
            .SetKnockBackTime(BossBase.CurrentEntity.Stat.KnockBackTime.Value)
            .CalculateCritical(BossBase.CurrentEntity)
            .Build();

        // Players are shocked before the damage is applied.
        if(target is Player player) _batteryBoss.ShockPlayer(player);
        
        damageTaker.TakeDamage(attackInfo);
        return true;
    }

    private async UniTask CheckPlayerLoop()
    {
        // Waits one frame before the first read of BossBase.LifetimeCancellationToken and the
        // items.
        await UniTask.Yield();

        CancellationToken cancellationToken = BossBase.LifetimeCancellationToken;
        while (true)
        {
            // Refreshes _consent and _plug so IsAttackable sees current holders between skill
            // runs.
            GetConsentAndPlug();
            Target = null;
            Target = GetTargetEntity();
            await UniTask.WaitForSeconds(0.2f, cancellationToken: cancellationToken);
        }
    }

    public override void StopSkill()
    {
        base.StopSkill();
        // The dash sets CalculateCenter to this skill's transform. This line restores the entity
        // center.
        BossBase.CalculateCenter = CurrentEntity.Center; //혹시 모를 잔존 Center 탈취 해제 보험

        // A particle still parented was attached by SpawnSkillEffect1 and has not yet been
        // detached.
        if (_skillParticle.transform.parent != null)
        {
            SpawnSkillEffect2(); //파티클 잔존에 의한 문제
        }
    }

    private (ConsentPlugItem, ConsentPlugItem) GetConsentAndPlug()
    {
        _consent = _batteryBoss.GeneratorHoler?.GeneratorInstance?.GetComponent<IConsentBehaviour>().Consent;
        _plug = _batteryBoss.GeneratorHoler?.WaterPumpInstance?.GetComponent<IPlugBehaviour>().Plug;

        // Either item missing throws, which also ends CheckPlayerLoop and aborts a running Skill.
        if (_consent == null || _plug == null)
        {
            throw new NullReferenceException(
                "Consent or Plug is null. Ensure that the GeneratorInstance and WaterPumpInstance have the required components.");
        }

        return (_consent, _plug);
    }

    private Rect GetAttackAbleRect()
    {
        // With no target the rect is the zero default, so clamping pulls the run-up spot toward
        // the origin.
        if (Target == null) return default;

        float left = Target.transform.position.x - _xAttackAbleRange;
        float right = Target.transform.position.x + _xAttackAbleRange;
        float bottom = Target.transform.position.y - _yAttackAbleRange;
        float top = Target.transform.position.y + _yAttackAbleRange;

        // Example: target at (10, 0) with ranges 2 and 4 gives x 8..12 and y -4..4.
        return new Rect(left, bottom, right - left, top - bottom);
    }

    private Entity GetTargetEntity()
    {
        var (consent, plug) = GetConsentAndPlug();
        if (consent.Item.Holder != null) return consent.Item.Holder.CurrentEntity;
        if (plug.Item.Holder != null) return plug.Item.Holder.CurrentEntity;

        // A held item takes priority, with the consent checked before the plug.
        return BossBase.SearchTarget.TargetEntity;
    }

    private Vector2 GetStartMovePosition()
    {
        Rect attackAbleRect = GetAttackAbleRect();

        Vector3 bossPosition = BossBase.transform.position;
        float startX = Mathf.Clamp(bossPosition.x, attackAbleRect.xMin, attackAbleRect.xMax);
        // The boss's x is clamped into the rect, and the nearer horizontal edge is chosen, with a
        // tie going to the top. Example: boss (15, 1), rect x 8..12, y -4..4: x becomes 12,
        // distances 5 and 3 pick y = 4, giving (12, 4).
        float startY = Mathf.Abs(bossPosition.y - attackAbleRect.yMin) < Mathf.Abs(bossPosition.y - attackAbleRect.yMax)
            ? attackAbleRect.yMin
            : attackAbleRect.yMax;

        // The run-up spot is then kept inside the world bounds.
        return WorldBound.Clamp(new Vector2(startX, startY));
    }

    private Vector3? GetTargetPosition()
    {
        if (Target == null) return null;

        var (consent, plug) = GetConsentAndPlug();

        // The aim point lies half the skill width from the target, toward whichever item is
        // farther from it; equal distances pick the plug.
        float distanceToConsent = Vector2.Distance(Target.transform.position, consent.transform.position);
        float distanceToPlug = Vector2.Distance(Target.transform.position, plug.transform.position);

        float border = SkillScale / 2f;

        if (distanceToConsent > distanceToPlug)
            return Target.transform.position + (consent.transform.position - Target.transform.position).normalized * border;

        return Target.transform.position + (plug.transform.position - Target.transform.position).normalized * border;
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        // Re-read at every step because the holders may change between rounds.
        Target = GetTargetEntity();
        if (Target == null)
        {
            StopSkill(); //타겟이 없으면 스킬을 중단
            return;
        }

        for (int i = 0; i < _chargeCount; i++)
        {
            Vector3 startPos = GetStartMovePosition(); //자가 이동으로 이동 예정 위치
            BossAnimator.SetBool(BossMove.IsMove, true);

            // Run time scales with distance, so the speed is constant: 6 units at speed 3 take 2
            // seconds.
            float moveTime = Vector2.Distance(CurrentEntity.transform.position, startPos) / _runSpeed;
            BossMove.MoveToTarget(startPos, moveTime);

            Vector3 startLookAtDir = (startPos - CurrentEntity.transform.position).normalized;
            BossWatch.SetWatchDir(startLookAtDir);
            await UniTask.WaitForSeconds(moveTime, cancellationToken: cancellationToken);

            BossAnimator.SetBool(BossMove.IsMove, false);
            
            // The target may be lost during the run-up, which stops the skill before the dash.
            Target = GetTargetEntity();
            if (Target == null)
            {
                StopSkill(); //타겟이 없으면 스킬을 중단
                return;
            }
            
            Vector3? targetPosition = GetTargetPosition();
            Vector3 targetPos = targetPosition ?? Target.transform.position;
            // The dash direction is frozen here and reused for the warning strip, facing and
            // movement.
            Direction = (targetPos - transform.position).normalized;

            // The counter starts at 0 so the first strike fires on the first loop pass, at
            // distance 0 from the start.
            int lightningStrikeCount = 0;

            _dashStartPos = transform.position;
            // Centering on this transform during the dash is undone in StopSkill.
            BossBase.CalculateCenter = transform;
            BossAnimator.SetTrigger(BodyCheckHash);
            // Warns a strip from the current position to the dash end, half the skill width, for
            // the warning time.
            NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Square, transform.position,
                (Vector2)transform.position + Direction * _dashDistance, _warningTime,
                SkillScale / 2f, true, 0.5f, false);

            BossWatch.SetWatchDir(Direction);
            await UniTask.WaitForSeconds(_warningTime, cancellationToken: cancellationToken);

            RpcPlayDashSound();
            // Dash duration scales with AttackSpeed.Value / BaseValue. With _dashTime 1, value 1.5
            // and base 1, the move takes 1.5 seconds. The loop below still runs for the unscaled
            // _dashTime.
            BossMove.MoveToTarget((Vector2)BossBase.transform.position + Direction * _dashDistance,
                _dashTime * (CurrentEntity.Stat.AttackSpeed.Value / CurrentEntity.Stat.AttackSpeed.BaseValue),
                ease: Ease.OutQuad);
            // The in-range state is switched on only while the dash runs and switched off after
            // it.
            RpcAttackInRangeUpdate(SkillScale / 2f, inRange: true);

            SpawnSkillEffect1(Direction);


            _dashStartTime = Time.time;
            // Waits a frame so the move has started before distances are measured.
            await UniTask.Yield(cancellationToken);
            while (_dashStartTime + _dashTime > Time.time)
            {
                Vector2 closestPoint = WorldBound.FindClosestEdgePoint(transform.position);
                Vector2 dirToClosestPoint = closestPoint - (Vector2)BossBase.transform.position;
                // Ends the dash early when the nearest world edge is ahead of the boss (positive
                // dot) and closer than 2 units.
                if (Vector2.Dot(Direction, dirToClosestPoint.normalized) > 0 && Vector2.Distance(transform.position, closestPoint) < 2.0f) //월드 경계에 일정 거리 접근시
                {
                    BossMove.StopMove();
                    ShakeCamera.Instance.GoShake(2f, .5f);
                    break;
                }

                // Strikes fire when travelled distance reaches 0, 0.5, 1.0 and so on at spacing
                // 0.5. At most one strike fires per frame, so a fast dash can lag behind the
                // spacing.
                if (Vector2.Distance(_dashStartPos, transform.position) >= _lightningStrikeMoveDistance * lightningStrikeCount)
                {
                    _batteryBoss.ShotLightning(transform.position, this, _lightningStrikeDelay);
                    lightningStrikeCount++;
                }
               
                await UniTask.Yield(cancellationToken);
            }

            RpcAttackInRangeUpdate(SkillScale / 2f, inRange: false);
            // The combo delay applies only between charges, not after the last one.
            if (_chargeCount - 1 > i) await UniTask.WaitForSeconds(comboDelay, cancellationToken: cancellationToken);
        }

        // Clears the search target so the next use starts fresh.
        BossBase.SearchTarget.InternalTargetEntity = null; //혹시 모를 잔존 타겟 보험
        StopSkill();
    }

    [ClientRpc]
    private void SpawnSkillEffect1(Vector2 dir)
    {
        // Attaching to the entity center makes the effect follow the dash.
        _skillParticle.transform.SetParent(CurrentEntity.Center);
        _skillParticle.transform.localPosition = Vector3.zero;
        _skillParticle.transform.localScale = Vector3.one;
        // Rotates the effect's local -x axis onto the dash direction.
        _skillParticle.transform.rotation = Quaternion.FromToRotation(Vector2.left, dir);
        _skillParticle.Play();
    }

    //연장된 파티클을 보스에서 분리해 따로 자체제생 시킴.
    [ClientRpc]
    private void SpawnSkillEffect2()
    {
        // Detaching lets the effect stay where it is instead of moving with the boss.
        _skillParticle.transform.SetParent(null);    
        _skillParticle.Stop();
    }

    [ClientRpc]
    private void RpcPlayDashSound()
    {
        // The sound follows the entity center and is heard between 4 and 12 units.
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Ghost_Dash,
            AudioType = AudioType.SFX,
            Volume = 1f,
            MinDistance = 4f,
            MaxDistance = 12f,
            Position = CurrentEntity.CenterPos,
            FollowTarget = CurrentEntity.Center,
            IsFollowTarget = true,
            IsRandomPitch = false,
        });
    }
}
