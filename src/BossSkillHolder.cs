/*
 * Base class for a networked boss skill. It holds per-skill tuning that overrides database values,
 * keeps a cooldown that only the server advances, and runs each use of the skill as a cancellable
 * async sequence. GoSkill resets per-use state, subscribes to the boss's skill-length events and
 * starts Skill, which by default sends a client RPC that runs RpcSkill on every client. Attack
 * RPCs search for targets in range on each receiver, but only an instance with an active server
 * applies the damage, and each hit entity is recorded in AttackedEntity. StopSkill undoes
 * GoSkill's subscriptions and cancels its token, and Init must run first because most members read
 * BossBase.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class BossSkillHolder : NetworkBehaviour, IWithData<Data.BossSkill>
{
    
    /// <summary>
    /// Key that the Data getter passes to Database.Search.
    /// </summary>
    [SerializeField] protected string Id = "";

    protected BossMove BossMove;

    protected BossBase BossBase;
    protected BossWatch BossWatch;
    protected LivingEntity CurrentEntity => BossBase.CurrentEntity;
    protected MonsterStateController MonsterStateController => BossBase.MonsterStateController;
    public bool UsingSkill { get; protected set; }
    protected CustomNetworkAnimator BossAnimator;
    /// <summary>
    /// Replaced on every GoSkill with a source linked to destroyCancellationToken, so destroying
    /// the object also cancels a running skill.
    /// </summary>
    protected CancellationTokenSource SkillCancellationTokenSource = new CancellationTokenSource();

#region Ex-Data

    /// <summary>
    /// Each override field has a sentinel meaning "use Data": -1 for most fields, -10 for
    /// PriorityField and "" for NextSkillField. For the damage ratio, both the default of 1 and -1
    /// give a ratio of 1.
    /// </summary>
    [SerializeField] protected float SkillAttackDamageRatioField = 1;
    [SerializeField] protected float SkillCoolTimeField = -1;
    [SerializeField] protected float SkillRangeField = -1;
    [SerializeField] protected float SkillScaleField = -1;
    [SerializeField] protected int SkillTargetPhaseField = -1;
    [SerializeField] protected float SkillRatioField = -1;
    [SerializeField] protected int PriorityField = -10;
    [SerializeField] protected string NextSkillField = "";
#endregion

    private Data.BossSkill _data;
    /// <summary>
    /// The lookup is cached once it returns non-null. Because `??` re-evaluates, a null result is
    /// searched again on every access.
    /// </summary>
    public Data.BossSkill Data { get => _data ?? (_data = Database.Search<Data.BossSkill>(Id)); set => _data = value; }
    public virtual int PhaseCondition => SkillTargetPhase;
    /// <summary>
    /// For example, SkillRangeField = 3 gives 3, while -1 falls back to Data.AttackRange.
    /// </summary>
    public virtual float SkillRange => SkillRangeField != -1 ? SkillRangeField : Data.AttackRange;
    public virtual float SkillScale => SkillScaleField != -1 ? SkillScaleField : Data.AttackScale;
    public virtual float SkillAttackDamageRatio => SkillAttackDamageRatioField != -1 ? SkillAttackDamageRatioField : 1;
    public virtual int SkillTargetPhase => SkillTargetPhaseField != -1 ? SkillTargetPhaseField : Data.PhaseCondition;
    public virtual float SkillRatio => SkillRatioField != -1 ? SkillRatioField : Data.SkillRatio;
    /// <summary>
    /// Priority uses -10 as its sentinel, so -1 is a valid override here.
    /// </summary>
    public virtual int Priority => PriorityField != -10 ? PriorityField : Data.Priority;
    public virtual string NextSkill => NextSkillField != "" ? NextSkillField : Data.NextSkill;

    [SerializeField] protected bool IsImportantThanGroggyField;
    public virtual bool IsImportantThenGroggy => IsImportantThanGroggyField;

    [SerializeField] private TargetType _targetType;

    /// <summary>
    /// Becomes true once Init has assigned BossBase.
    /// </summary>
    public bool IsInitialized => BossBase != null;
    public bool IsAttackingUpdate => _isAttackingUpdate;
    public bool IsNotNeedTarget => _isNotNeedTarget;
    /// <summary>
    /// Init sets this to true whenever Data.BeforeSkill is not "None".
    /// </summary>
    [ShowInInspector] public bool IsSealed;
    [SerializeField] private bool _isNotNeedTarget;
    [SerializeField] private bool _novationExcludedSkill = true;
    public bool IsNovationExcludedSkill => _novationExcludedSkill;
    public TargetType TargetType => _targetType;
    protected Entity Target;
    protected Vector2 Direction;

    private static readonly LazyAddressable<GameObject> ExplosionEffect = "ExplosionEffect";

    /// <summary>
    /// Cancels any previous run before creating the new token, so old continuations stop.
    /// UsingSkill is set before the target checks so that an early StopSkill passes its guard and
    /// still cleans up.
    /// </summary>
    public virtual void GoSkill(Entity target)
    {
        SkillCancellationTokenSource?.Cancel();
        SkillCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        UsingSkill = true;
        Target = target;
        Direction = Vector2.zero;

        if (Target == null && !IsNotNeedTarget)
        {
            StopSkill();
            return;
        }

        if (BossBase.SearchTarget.TargetEntity == null && !IsNotNeedTarget)
        {
            StopSkill();
            return;
        }

        if (BossBase.SearchTarget.TargetEntity != null)
        {
            // The direction comes from the boss's SearchTarget, not from the target argument. When
            // there is no search target it stays zero.
            Direction = (BossBase.SearchTarget.TargetEntity.Center.position - BossBase.CurrentEntity.Center.position).normalized;
        }

        // Zero happens with no search target or with coinciding centers. Right is the fallback.
        if (Direction == Vector2.zero)
        {
            Direction = Vector2.right;
        }

        // Restarts the charge. IsCoolTime stays false until Update brings this back up to
        // SkillCoolTime.
        CurrentCoolTime = 0;

        AttackedEntity.Clear();

        // These handlers are removed again only in StopSkill.
        BossBase.OnSkillLengthChanged += SetSkillLength;
        BossBase.OnSkillLengthChangedArray += SetSkillLength;

        // Fire-and-forget, so GoSkill returns before the skill sequence finishes.
        Skill(SkillCancellationTokenSource.Token).Forget();
    }
    
    protected virtual void OnDestroy()
    {
        SkillCancellationTokenSource?.Cancel();
    }

    protected virtual UniTask Skill(CancellationToken cancellationToken)
    {
        RpcDoSkill();
        return UniTask.CompletedTask;
    }

    [ClientRpc]
    private void RpcDoSkill()
    {
        // Runs on each client with that client instance's own token source, not the server's.
        RpcSkill(SkillCancellationTokenSource.Token).Forget();
    }

    protected virtual UniTask RpcSkill(CancellationToken cancellationToken)
    {
        return UniTask.CompletedTask;
    }

    protected virtual UniTask OnAttack(CancellationToken cancellationToken)
    {
        return UniTask.CompletedTask;
    }

    protected virtual UniTask OnAttack2(CancellationToken cancellationToken)
    {
        return UniTask.CompletedTask;
    }

    /// <summary>
    /// Parameterless wrappers that start the token overloads with the current token. They do
    /// nothing if the source is null.
    /// </summary>
    public virtual void OnAttack()
    {
        if (SkillCancellationTokenSource == null) return;
        OnAttack(SkillCancellationTokenSource.Token).Forget();
    }

    public virtual void OnAttack2()
    {
        if (SkillCancellationTokenSource == null) return;
        OnAttack2(SkillCancellationTokenSource.Token).Forget();
    }

    public virtual void OnAttackEnd()
    {
        
    }

    public virtual void OnCreateEffect()
    {
        
    }

    /// <summary>
    /// Server-side wrapper so callers can omit the delay before the ClientRpc.
    /// </summary>
    protected virtual void RpcShake(float power, float time, float delayTime = 0)
    {
        RealRpcShake(power, time, delayTime);
    }

    [ClientRpc]
    protected virtual void RealRpcShake(float power, float time, float delayTime)
    {
        ShakeDelay(power, time, delayTime).Forget();
    }

    /// <summary>
    /// Waits delayTime seconds when it is positive, then shakes through the ShakeCamera singleton.
    /// </summary>
    private async UniTask ShakeDelay(float power, float time, float delayTime = 0)
    {
        if (delayTime > 0)
        {
            await UniTask.Delay(TimeSpan.FromSeconds(delayTime));
        }
        ShakeCamera.Instance.GoShake(power, time);
    }

    [Server]
    protected virtual void Explosion(Vector2 pos, float range)
    {
        // Runtime guard matching the [Server] attribute: it logs a warning and returns when no
        // server is active.
        if (!NetworkServer.active)
        {
            Debug.LogWarning(
                "[Server] function 'System.Void BossSkillHolder::Explosion(UnityEngine.Vector2,System.Single)' called when server was not active");
            return;
        }

        // Hits every valid target around pos with melee damage, then asks clients to show the
        // effect.
        RpcAttackInRangePosition(range, pos, 0.766f, false, DamageType.Melee);
        RpcCreateExplosionEffect(pos, range);
    }

    [ClientRpc]
    protected void RpcCreateExplosionEffect(Vector2 pos, float range)
    {
        // The effect's scale is half the range, for example range 4 gives scale 2.
        PoolManager.Get(ExplosionEffect.Value, pos, Quaternion.identity, null).transform.localScale =
            Vector3.one * range / 2;
    }

    public virtual void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        BossWatch = bossWatch;
        BossAnimator = animator;
        BossBase = bossBase;
        BossMove = bossMove;
        // Starts at full cooldown, so the skill is ready immediately after Init.
        CurrentCoolTime = SkillCoolTimeField == -1 ? Data.CoolTime : SkillCoolTimeField;

        // A skill that names a prerequisite in BeforeSkill begins sealed.
        if (Data.BeforeSkill != "None")
        {
            IsSealed = true;
        }
    }

    [SerializeField] protected float CurrentCoolTime;

    protected virtual void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        
    }

    protected virtual void SetSkillLength(float[] lengths)
    {
        
    }
    
    public float CoolTime => CurrentCoolTime;
    /// <summary>
    /// Update adds deltaTime × attack speed each frame. With a cooldown of 5 and an attack speed of
    /// 2, the skill is ready after 2.5 seconds.
    /// </summary>
    public virtual bool IsCoolTime => CurrentCoolTime >= SkillCoolTime;
    public float SkillCoolTime => SkillCoolTimeField != -1 ? SkillCoolTimeField : Data.CoolTime;

    public void SetCoolTime(float coolTime)
    {
        CurrentCoolTime = coolTime;
    }
    
    public virtual bool IsAttackable => true;

    /// <summary>
    /// Attack stat × Data multiplier × ratio. For example, 100 × 1.5 × 1 deals 150.
    /// </summary>
    protected float GetDamage => BossBase.CurrentEntity.Stat.AttackDamage.Value * Data.AttackDamage * SkillAttackDamageRatio;
    
    // 타겟에게 실제로 데미지를 입힘 (타겟이랑 연결되면 true)
    public virtual bool AttackTarget(Entity target, Vector2 pos = default)
    {
        // The damage taker may be on the target or on a parent. The method returns false with no
        // taker, when CanDamage refuses, or while a player is rolling.
        var damageTaker = target.GetComponent<IDamageTaker>() ?? target.GetComponentInParent<IDamageTaker>();
        
        if (damageTaker == null || !BossBase.CurrentEntity.CanDamage(target)) return false;

        if (target is Player { IsRolling: true }) return false;

        Vector2 dir;

        // A pos of exactly (0,0) equals default, so it is treated as "no position" and the boss
        // center is used instead.
        if (pos == default)
        {
            dir = (target.CenterPos - BossBase.CurrentEntity.CenterPos).normalized;
        }
        else
        {
            dir = (target.CenterPos - pos).normalized;
        }

        // The damage type is whatever the last RpcAttackInRangePosition2 stored, and Melee by
        // default.
        var damageEvent = new AttackEventBuilder(BossBase.CurrentEntity, GetDamage)
            .SetTarget(target)
            .SetDirection(dir.normalized)
            .SetStrength(Data.KnockBackPower)
            .SetKnockBackTime(BossBase.CurrentEntity.Stat.KnockBackTime.Value)
            .SetDamageType(_currentDamageType)
            .CalculateCritical(BossBase.CurrentEntity)
            .Build();
        
        damageTaker.TakeDamage(damageEvent);
        return true;
    }

    protected virtual void AttackInRangeWithOffset(float range, Vector2 pos, bool withOutAttackedTarget = true, bool isBottomAttack = false)
    {
        // When withOutAttackedTarget is true, AttackedEntity is not consulted and every entity in
        // range is processed. When it is false, entities already hit are skipped. Rolling players
        // are skipped either way, and only a server applies hits.
        foreach (var entity in EntityManager.GetAttackTargetsInRange(Data.SkillAttackableType, range, pos, _yRatio, isBottomAttack, false, false))
        {
            if (withOutAttackedTarget || !AttackedEntity.Contains(entity))
            {
                if (!entity.TryGetComponent<Player>(out var player) || !player.IsRolling)
                {
                    if (NetworkServer.active)
                    {
                        OnEntityCollision(entity, pos);
                    }
                }
            }
        }
    }

    protected virtual void OnEntityCollision(Entity target, Vector2 pos)
    {
        if (AttackTarget(target, pos))
        {
            // Only successful hits are recorded, so update-mode attacks hit each entity once until
            // the list is cleared.
            AttackedEntity.Add(target);
        }
    }

    protected virtual void OnEntityCollision(Entity target)
    {
        OnEntityCollision(target, default);
    }
    
    /// <summary>
    /// Cleared before every one-shot range attack, on GoSkill, and when update mode is turned on.
    /// </summary>
    protected readonly List<Entity> AttackedEntity = new List<Entity>();

    protected void RpcAttackInRange(float range, Vector2 offset = default, float yRatio = 0.766f, bool isBottomAttack = false)
    {
        RpcAttackInRangeWithOffset(range, offset, yRatio, isBottomAttack);
    }
    
    [ClientRpc]
    private void RpcAttackInRangeWithOffset(float range, Vector2 offset, float yRatio, bool isBottomAttack)
    {
        _yRatio = yRatio;
        AttackedEntity.Clear();
        // The offset is relative to the boss transform position.
        AttackInRangeWithOffset(range, BossBase.transform.position + (Vector3) offset, true, isBottomAttack);
    }
    
    private float _yRatio = 0.766f;

    public void RpcAttackInRangePosition(float range, Vector2 pos, float yRatio = 0.766f, bool isBottomAttack = false,
        DamageType damageType = DamageType.Melee)
    {
        RpcAttackInRangePosition2(range, pos, yRatio, isBottomAttack, damageType);
    }

    [ClientRpc]
    private void RpcAttackInRangePosition2(float range, Vector2 pos, float yRatio, bool isBottomAttack,
        DamageType damageType)
    {
        _yRatio = yRatio;
        // The stored damage type persists, so it also applies to later attacks that do not set
        // one.
        _currentDamageType = damageType;
        AttackedEntity.Clear();
        AttackInRangeWithOffset(range, pos, true, isBottomAttack);
    }

    protected void RpcAttackInRangeUpdate(float range, bool inRange = true, float yRatio = 0.766f, bool isBottomAttack = false)
    {
        RpcAttackInRangeUpdate2(range, inRange, yRatio, isBottomAttack);
    }

    [ClientRpc]
    private void RpcAttackInRangeUpdate2(float range, bool updateOn, float yRatio, bool isBottomAttack)
    {
        // Turning update mode on clears the hit list. Turning it off keeps the list and only stops
        // the per-frame attack.
        _yRatio = yRatio;
        if (updateOn)
        {
            AttackedEntity.Clear();
        }
        _isAttackingUpdate = updateOn;
        _attackUpdateRange = range;
        _isBottomAttackUpdate = isBottomAttack;
    }

    protected virtual void Update()
    {
        if (BossBase == null)
        {
            return;
        }
        
        if (NetworkServer.active && BossBase.CurrentEntity.IsInitialized)
        {
            // Only the server advances the cooldown. It keeps growing while it is at or below the
            // limit, so it can overshoot by one frame's step.
            if (CurrentCoolTime <= (SkillCoolTimeField == -1 ? Data.CoolTime : SkillCoolTimeField))
            {
                CurrentCoolTime += Time.deltaTime * BossBase.CurrentEntity.Stat.AttackSpeed.Value;
            }
        }

        //소용돌이 공격이면 Update로 공격
        if (UsingSkill && _isAttackingUpdate)
        {
            // Runs every frame on every instance while the skill is active, but
            // AttackInRangeWithOffset applies damage only where the server is active.
            AttackInRangeWithOffset(_attackUpdateRange, BossBase.CalculateCenter.position, false, _isBottomAttackUpdate);
        }
    }

    public virtual void StopSkill()
    {
        // The guard makes repeated calls harmless and keeps OnSkillEnd from firing twice.
        if (!UsingSkill) return;
        UsingSkill = false;
        BossBase.OnSkillLengthChanged -= SetSkillLength;
        BossBase.OnSkillLengthChangedArray -= SetSkillLength;
        OnSkillEnd?.Invoke(this);
        SkillCancellationTokenSource?.Cancel();

        // Removes the movement lock for the duration of the attack.
        MonsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);

        if (BossBase.isResetSortingOrderAfterSkill)
        {
            BossBase.SetSortingOrder(0);
        }
        // Ends any per-frame area attack started by RpcAttackInRangeUpdate.
        _isAttackingUpdate = false;
    }

    public virtual void SkillReset()
    {
        // Sets the cooldown to full, making the skill ready immediately.
        CurrentCoolTime = SkillCoolTimeField == -1 ? Data.CoolTime : SkillCoolTimeField;
    }
    
    public virtual AttackEventBuilder GetAttackEvent(
        Vector3 knockBackDir = default,
        float damageMultiplier = 1
        )
    {
        // A zero direction defaults to right before it is normalized.
        if (knockBackDir == default)
        {
            knockBackDir = Vector3.right;
        }
        
        return new AttackEventBuilder(BossBase.CurrentEntity, GetDamage)
            .SetDirection(knockBackDir.normalized)
            .SetKnockBackTime(CurrentEntity.Stat.KnockBackTime.Value)
            .SetStrength(Data.KnockBackPower)
            .CalculateCritical(CurrentEntity);
    }

    private bool _isAttackingUpdate;
    private float _attackUpdateRange;
    private bool _isBottomAttackUpdate;
    private DamageType _currentDamageType = DamageType.Melee;

    /// <summary>
    /// StopSkill invokes this with the ending holder.
    /// </summary>
    public Action<BossSkillHolder> OnSkillEnd;

    public virtual bool CheckAttackRange(Entity target, bool ignoreTargetRange)
    {
        if (target == null)
            return false;
        
        // Measured between entity centers. ignoreTargetRange skips the distance test, and a null
        // target always gives false.
        var attackDist = Vector2.Distance(BossBase.CurrentEntity.CenterPos, target.CenterPos);

        return ignoreTargetRange || attackDist <= SkillRange;
    }

    public virtual void OnAnimationDamaging()
    {
        
    }

    public virtual void OnAnimationStopDamaging()
    {
        
    }

    public bool isAwakenOnlySkill;
}
