/*
 * Base for a networked enemy attack built on Mirror. A caller checks CanAttack, then Execute
 * resets the cooldown, sets the status to Attacking, stores the direction and raises the start
 * event; on the server it also starts the attack animation. The hit comes later through
 * OnAttack(): each instance plays the effect, but only the server raises OnAttackEvent and runs
 * the subclass hit logic. OnAttackEnd puts the server back to Idle, and freeze changes sent by RPC
 * switch the status between Idle and Walking.
 */
using Mirror;
using System;
using UnityEngine;
using UnityEngine.AI;


/// <summary>
/// 몬스터 종류(근접, 원거리, 스킬)에 따라 공격 방식을 정의하는 클래스
/// </summary>
[RequireComponent(typeof(LivingEntity))]
public abstract class Attack : LivingEntityComponent, IPoolable, IPoolSpawn, IPoolDespawn
{
    /// <summary>
    /// Seconds since the last Execute. Update adds frame time to it, and ResetCoolTime sets it back
    /// to zero.
    /// </summary>
    [SerializeField] private float _curCoolTime;
    private AttackStatus _status = AttackStatus.Idle;

    /// <summary>
    /// Synced from server to clients, so effects played on clients use the server's direction.
    /// </summary>
    [SyncVar] protected Vector2 Direction;

    // The setter Mirror's weaver makes for a [SyncVar] (no hook).
    protected Vector2 NetworkDirection
    {
        get => Direction;
        set => Direction = value;
    }

    protected IAttackAnimation AttackAnimation;
    private EnemyAttackEffect AttackEffect;
    protected NavMeshAgent NavMeshAgent;
    protected SearchTarget SearchTarget;

    public event Action<UnityEngine.Vector2> OnStartAttackEvent;
    public event Action<UnityEngine.Vector2> OnAttackEvent;
    public event Action<UnityEngine.Vector2> OnAttackEndEvent;
    public event Action<AttackStatus> OnStatusChanged;
    protected event Action<Entity> OnSpawnTargetEffect;

    /// <summary>
    /// 실제로 타격 판정이 나는 시점에 호출
    /// </summary>
    protected abstract void OnAttack(Vector2 direction);

    /// <summary>
    /// 현재 공격 쿨타임
    /// </summary>
    protected float CurCoolTime => _curCoolTime;

    protected void ResetCoolTime() => _curCoolTime = 0;

    public AttackStatus Status
    {
        get => _status;
        set
        {
            // Equal values return early, so listeners hear only real changes. The event fires
            // before _status is stored, so a handler that reads Status still sees the old value.
            if (_status == value) return;
            OnStatusChanged?.Invoke(value);
            _status = value;
        }
    }

    protected override void Awake()
    {
        base.Awake();
        NavMeshAgent = GetComponent<NavMeshAgent>();
        AttackAnimation = GetComponent<IAttackAnimation>();
        SearchTarget = GetComponent<SearchTarget>();
        AttackEffect = GetComponent<EnemyAttackEffect>();
        // Freeze changes go through the RPC so client status follows the server; death is routed
        // to OnDead, which subclasses may override.
        CurrentEntity.OnFreezeChanged += RpcOnFreezeChanged;
        CurrentEntity.OnServerDeadEvent += OnDead;
    }

    protected virtual void Update()
    {
        _curCoolTime += Time.deltaTime;
    }

    public virtual void OnSpawned()
    {
        Status = AttackStatus.Idle;
    }

    public virtual void OnDespawned()
    {
    }

    protected virtual void OnDead(AttackEvent attackEvent)
    {
    }

    /// <summary>
    /// requiresAuthority is false, so any client may set this status on the server.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdSetAttackStatus(AttackStatus status)
    {
        Status = status;
    }

    [ClientRpc]
    private void RpcOnFreezeChanged(bool isFreeze)
    {
        Status = isFreeze ? AttackStatus.Idle : AttackStatus.Walking;
    }

    /// <summary>
    /// 공격 실행
    /// </summary>
    public virtual void Execute(Vector2 direction)
    {
        ResetCoolTime();

        Status = AttackStatus.Attacking;

        // A zero vector has no facing, so the attack defaults to the right.
        Direction = direction == Vector2.zero ? Vector2.right : direction;
        OnStartAttack();

        if (NetworkServer.active == true)
            AttackAnimation?.OnAttack();
    }

    /// <summary>
    /// 적이 공격하여 데미지를 입히는 시점 호출
    /// </summary>
    public void OnAttack()
    {
        // A dead entity plays no effect and deals no damage.
        if (CurrentEntity.IsDead) return;

        AttackEffect?.PlayEffect(Direction);

        // Clients stop after the visual effect; damage logic runs only on the server.
        if (!isServer) return;

        AttackEvent();
        OnAttack(Direction);
    }

    public void OnStartAttack()
    {
        OnStartAttackEvent?.Invoke(Direction);
    }

    protected void AttackEvent()
    {
        OnAttackEvent?.Invoke(Direction);
    }

    /// <summary>
    /// 공격이 끝났을 때 호출(애니메이션 이벤트로)
    /// </summary>
    public virtual void OnAttackEnd()
    {
        if (!isServer) return;

        // Only an attack still in progress is ended. If the status has already changed, for
        // example to Idle by a freeze, the end event is not raised.
        if (Status == AttackStatus.Attacking)
        {
            Status = AttackStatus.Idle;
            OnAttackEndEvent?.Invoke(Direction);
        }
    }

    /// <summary>
    /// 공격이 가능한 상태인지 확인
    /// </summary>
    public virtual bool CanAttack()
    {
        if (CurrentEntity == null)
            return false;
        if (!WorldBound.IsIn(CurrentEntity.transform.position, 0))
            return false;
        // Attacking and Stop always block. Otherwise the cooldown must reach 1 / AttackSpeed: with
        // AttackSpeed 2 the limit is 0.5 s, so 0.4 fails and 0.5 passes.
        return Status switch
        {
            AttackStatus.Attacking or AttackStatus.Stop => false,
            _ => _curCoolTime >= 1 / CurrentEntity.Stat.AttackSpeed.Value
        };
    }

    /// <summary>
    /// 적을 실제로 공격하여 적용시킴
    /// </summary>
    protected virtual bool AttackTarget(Entity target)
    {
        // The LivingEntity cast is tried first; otherwise a parent IDamageTaker is searched for.
        IDamageTaker damageTaker = target as LivingEntity ?? target.GetComponentInParent<IDamageTaker>();
        if (damageTaker == null || !CurrentEntity.CanDamage(target))
            return false;

        // Knockback points from attacker to target and is scaled by KnockBackPower.
        Vector2 direction = (target.CenterPos - CurrentEntity.CenterPos).normalized;
        var attackEvent =
            new AttackEventBuilder(CurrentEntity, CurrentEntity.Stat.AttackDamage.Value)
                .SetTarget(target)
                .SetStrength(CurrentEntity.Stat.KnockBackPower.Value)
                .SetDirection(direction.normalized * CurrentEntity.Stat.KnockBackPower.Value)
                .SetKnockBackTime(CurrentEntity.Stat.KnockBackTime.Value)
                .CalculateCritical(CurrentEntity)
                .Build(); // 공격 정보 계산

        CreateEffectByLayer(target);
        damageTaker.TakeDamage(attackEvent);
        return true;
    }

    protected virtual AttackEvent GetAttackEvent()
    {
        // Unlike AttackTarget, this uses the stored Direction and sets no target.
        return
            new AttackEventBuilder(CurrentEntity, CurrentEntity.Stat.AttackDamage.Value)
                .SetStrength(CurrentEntity.Stat.KnockBackPower.Value)
                .SetDirection(Direction.normalized * CurrentEntity.Stat.KnockBackPower.Value)
                .SetKnockBackTime(CurrentEntity.Stat.KnockBackTime.Value)
                .CalculateCritical(CurrentEntity)
                .Build(); // 공격 정보 계산
    }

    protected void CreateEffectByLayer(Entity target)
    {
        // Subclasses subscribe here to spawn hit effects; AttackTarget invokes this before the
        // damage is applied.
        OnSpawnTargetEffect?.Invoke(target);
    }
}
