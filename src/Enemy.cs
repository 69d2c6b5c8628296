/*
 * Drives a pooled network monster. Awake caches the required components and subscribes to attack
 * and health events. On the server, StartLoop runs two cancellable loops: FindTargetLoop
 * re-searches targets every second once no attack is running and aggro has expired, and AttackLoop
 * attacks targets within chase range. Damage reported on clients restarts the search loop and may
 * lock the attacker as target for five seconds. Stat initialization scales max health and damage
 * by wave or underworld floor multipliers.
 */
using System.Threading;
using Attacks;
using Cysharp.Threading.Tasks;
using Data;
using CyvaVan.Data;
using Mirror;
using Movements;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// 일반적인 몬스터의 형태로 사용되며, 체력, 이동, 시선, 공격으로 움직입니다.
/// </summary>
// ReSharper disable once CheckNamespace
[PrefabLabel("Enemy")]
[RequireComponent(typeof(Movement))]
[RequireComponent(typeof(Attack))]
[RequireComponent(typeof(LivingEntity))]
[RequireComponent(typeof(MonsterStateController))]
public class Enemy : 
    NetworkBehaviour,
    IPoolable,
    IPoolSpawn,
    IPoolDespawn,
    IWithData<MonsterEntity>,
    IPingable,
    ISummonable
{
    /// <summary>
    /// Both are linked to destroyCancellationToken and replaced on each restart; disable, despawn
    /// and destroy cancel them.
    /// </summary>
    private CancellationTokenSource _attackCancellationTokenSource;
    private CancellationTokenSource _findTargetCancellationTokenSource;
    /// <summary>
    /// Seconds an aggro lock lasts; UpdateAggro and FindTargetLoop both compare Time.time −
    /// _aggroedTime to it.
    /// </summary>
    private const float AggroTime = 5f;
    /// <summary>
    /// Attacker holding the aggro lock; hits from it refresh the timer, and it is cleared on spawn
    /// and before each search.
    /// </summary>
    private Entity _takeDamagedEntity;

    /// <summary>
    /// 몬스터의 종류를 구분합니다.
    /// </summary>
    [HideInInspector]
    [FormerlySerializedAs("MonsterType")]
    public MonsterType monsterType;
    
    protected IMonsterAttack MonsterAttack;
    protected IMovementAnimation MovementAnimation;
    
    /// <summary>
    /// 몬스터의 스크립터블 데이터 입니다.
    /// </summary>
    private MonsterEntity _data;

    /// <summary>
    /// 몬스터의 체력 등 컴포넌트
    /// </summary>
    public LivingEntity LivingEntity { get; private set; }
    /// <summary>
    /// 몬스터의 이동 컴포넌트
    /// </summary>
    public Movement Movement { get; private set; }

    public SearchTarget SearchTarget { get; private set; }
    /// <summary>
    /// 몬스터의 시선 컴포넌트
    /// </summary>
    public FlipByAgent Flip { get; private set; }

    /// <summary>
    /// Zero after spawn, so aggro counts as expired once Time.time reaches 5.
    /// </summary>
    private float _aggroedTime;

    protected Attack Attack;

    protected virtual void Awake()
    {
        Flip = GetComponent<FlipByAgent>();
        Attack = GetComponent<Attack>();
        Movement = GetComponent<Movement>();
        LivingEntity = GetComponent<LivingEntity>();
        SearchTarget = GetComponent<SearchTarget>();
        MonsterStateController = GetComponent<MonsterStateController>();
        MovementAnimation = GetComponent<IMovementAnimation>();

        Attack.OnStartAttackEvent += OnStartAttack;
        Attack.OnAttackEndEvent += OnEndAttack;

        // MonsterAttack stays null when the Attack component doesn't implement the interface, so
        // AttackLoop calls it with ?.
        if (Attack is IMonsterAttack monsterAttack)
        {
            MonsterAttack = monsterAttack;
        }
        
        LivingEntity.OnServerDamageTaken += OnServerDamageTaken;
        LivingEntity.OnClientDeadEvent += OnClientDead;
        LivingEntity.OnServerDeadEvent += OnServerDead;
        LivingEntity.OnFreezeChanged += OnFreezeChanged;
        // Registers the virtual AttackPreProcessor, so overrides such as CrateEnemy's replace this
        // damage handling.
        LivingEntity.TakeDamagePreProcessor.AddPreProcessor(AttackPreProcessor);
        LivingEntity.OnStatInitialized += OnStatInitialized;
    }

    protected virtual void OnServerDead(AttackEvent attackEvent)
    {
        Attack.OnAttackEnd();
    }

    private void OnStatInitialized()
    {
        if (NetworkServer.active == false)
        {
            return;
        }
        // Only the server, and only entities on the Monster team, get scaled.
        if (LivingEntity.Team != TeamType.Monster)
        {
            return;
        }

        if (NetworkSingleton<WaveManager>.IsExist)
        {
            // The health multiplier is applied only if the wave data has an entry for the room's
            // player count, e.g. 1.5 for two players; the damage multiplier is always applied.
            if (NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.Data.BossMaxHealthMultiplier.TryGetValue(PlayerManager.RoomPlayerCount, out var value))
            {
                LivingEntity.Stat.MaxHealth.AddStatModifier(new StatModifierMultiplicative(this, value));
            }
            LivingEntity.Stat.AttackDamage.AddStatModifier(new StatModifierMultiplicative(this, NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.Data.AttackDamageMultiplier));
        }
        else if (NetworkSingleton<Floor.Underworld>.IsExist)
        {
            LivingEntity.Stat.MaxHealth.AddStatModifier(new StatModifierMultiplicative(this, NetworkSingleton<Floor.Underworld>.Instance.CurrentFloorInfo.MaxHealthMultiplier));
            LivingEntity.Stat.AttackDamage.AddStatModifier(new StatModifierMultiplicative(this, NetworkSingleton<Floor.Underworld>.Instance.CurrentFloorInfo.AttackDamageMultiplier));
        }
    }

    private void OnFreezeChanged(bool isFreeze)
    {
        // Freezing mid-attack ends the attack and clears StopMoveDuringAttack, so the monster is
        // not left stuck in its attack state.
        if (isFreeze && Attack.Status == AttackStatus.Attacking)
        {
            Attack.OnAttackEnd();
            MonsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
        }
    }

    protected virtual void Start()
    {
        LivingEntity.OnClientDamageTaken += OnClientDamageTaken;
    }

    private void OnDestroy()
    {
        _attackCancellationTokenSource?.Cancel();
        _findTargetCancellationTokenSource?.Cancel();
    }

    protected virtual void OnDrawGizmosSelected()
    {
        if (Application.isPlaying == false)
        {
            return;
        }

        // Stats only hold values in play mode, so the range is drawn only then.
        LivingEntity = (LivingEntity != null) ? LivingEntity : GetComponent<LivingEntity>();

        if (LivingEntity == null)
            return;

        var range = LivingEntity.Stat.AttackRange.Value;

        Gizmos.DrawWireSphere(transform.position, range);
    }

    public PingType PingType
    {
        get { return pingType; }
        // Setting goes through NetworkpingType so the change hook runs.
        set { NetworkpingType = value; }
    }

    /// <summary>
    /// 풀링이 된 객체를 생성할 경우 호출되는 OnPoolSpawnd 콜백입니다.
    /// </summary>
    public virtual void OnSpawned()
    {
        // monsterType is copied on every peer; only the server resets the destination to the
        // current position and clears aggro.
        monsterType = Data.MonsterType;
        if (NetworkServer.active == false)
        {
            return;
        }
        Movement.SetDestination(transform.position);
        _aggroedTime = 0f;
        _takeDamagedEntity = null;
    }

    public virtual void OnDespawned()
    {
        if (!isServer)
        {
            return;
        }
        SummonType = SummonType.UnKnown;
        _findTargetCancellationTokenSource?.Cancel();
        _attackCancellationTokenSource?.Cancel();
    }

    public SummonType SummonType { get; set; }

    public MonsterEntity Data
    {
        get 
        {
            // Looked up once by the entity's data id and cached; a null result is retried on the
            // next access.
            return _data ??= Database.Search<MonsterEntity>(LivingEntity.Data.Id);
        }
        set
        {
            _data = value;
        }
    }

    [SyncVar(hook = nameof(OnPingTypeChanged))]
    private PingType pingType;
    // The setter Mirror's weaver makes for a [SyncVar]: set the field, run the hook on a change.
    public PingType NetworkpingType
    {
        get => pingType;
        set { if (pingType == value) return; var old = pingType; pingType = value; OnPingTypeChanged(old, value); }
    }

    private void OnPingTypeChanged(PingType old, PingType newPing)
    {
        // Waits until HpSlider exists, so a ping set before the bar is built is still applied once
        // it appears.
        if (LivingEntity.IsShowHpBar)
        {
            SetHpColorAfterInit(newPing).Forget();
        }

        return;
        async UniTask SetHpColorAfterInit(PingType newPing)
        {
            await UniTask.WaitUntil(() => LivingEntity.HpSlider != null);
            LivingEntity.HpSlider.ChangeSliderType(newPing);
        }
    }

    /// <summary>
    /// 비행 몬스터는 근접 공격을 받으면 자동으로 회피합니다.
    /// </summary>
    protected virtual void AttackPreProcessor(AttackEvent attackEvent)
    {
        // A flying monster ignores melee hits: damage becomes 0, the event is cancelled, and a
        // "Miss" text is shown for the local player.
        if (Data.MonsterType == MonsterType.Flying
            && attackEvent.damageType.HasFlagNonAlloc(DamageType.Melee))
        {
            attackEvent.damage = 0;
            attackEvent.isProcessable = false;
            var preset = DisplayTextUtility.GetPreset(TextType.EnemyDamaged).GetBuilder()
                .SetText("Miss")
                .SetPosition(attackEvent.target.CenterPos + DisplayTextUtility.GetRandomPosition());
            preset.TargetPresetBuild(LocalPlayer.Controller.PlayerId);
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        monsterType = Data.MonsterType;
        
        StartLoop();
    }

    private void StartLoop()
    {
        // Cancels any earlier loops first, so a repeated start never leaves two copies running.
        _findTargetCancellationTokenSource?.Cancel();
        _findTargetCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        _attackCancellationTokenSource?.Cancel();
        _attackCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        if (NetworkServer.active)
        {
            FindTargetLoop(_findTargetCancellationTokenSource.Token).Forget();
            AttackLoop(_attackCancellationTokenSource.Token).Forget();
        }
        
        // The first search runs at once, without waiting for the loop's one-second delay, if the
        // monster is alive, has attack targets and has no live target.
        if (LivingEntity.IsDead == false && LivingEntity.AttackTargets != 0 &&
            (SearchTarget.TargetEntity == null || (SearchTarget.TargetEntity as LivingEntity)?.IsDead == true) &&
            NetworkServer.active)
        {
            SearchTarget.Search(isAttackSearch: true);
        }
    }

    /// <summary>
    /// Only the search loop restarts, so its one-second delay begins anew after a hit; the attack
    /// loop keeps running.
    /// </summary>
    private void ResetFindTarget()
    {
        _findTargetCancellationTokenSource?.Cancel();
        _findTargetCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        
        if (NetworkServer.active)
        {
            FindTargetLoop(_findTargetCancellationTokenSource.Token).Forget();
        }
    }

    private void OnServerDamageTaken(AttackEvent attackEvent)
    {
        if (attackEvent.attacker is Player)
        {
            SearchTarget.Search(true);
        }
    }

    private void OnClientDamageTaken(AttackEvent attackEvent)
    {
        ResetFindTarget();
        UpdateAggro(attackEvent.attacker).Forget();
    }

    /// <summary>
    /// Uses the search-loop token read at call time, so a later hit's ResetFindTarget cancels this
    /// wait and drops that older aggro switch.
    /// </summary>
    private async UniTask WaitForAttackEnd()
    {
        await UniTask.WaitUntil(() => Attack.Status != AttackStatus.Attacking, PlayerLoopTiming.Update, cancellationToken: _findTargetCancellationTokenSource.Token);
    }
    
    /// <summary>
    /// Example: a lock on A at t=10 sets _aggroedTime=10; a hit by B at t=12 gives 2 &lt; 5 and is
    /// ignored; a new hit by A at t=13 refreshes the timer to 13 and returns.
    /// </summary>
    private async UniTask UpdateAggro(Entity attacker)
    {
        if (attacker == null || attacker.Data == null)
        {
            return;
        }
        
        if (_takeDamagedEntity == attacker)
        {
            _aggroedTime = Time.time;
            SearchTarget.SetTarget(attacker);
        }
        
        if (Time.time - _aggroedTime < AggroTime)
        {
            return;
        }
        
        // A player target isn't dropped for a non-player attacker, and an attacker this entity
        // cannot attack is ignored.
        if (SearchTarget.TargetEntity is Player && attacker is not Player)
        {
            return;
        }

        if (LivingEntity.CanAttack(attacker) == false)
        {
            return;
        }
        
        // The target switches only after any running attack ends.
        await WaitForAttackEnd();
        _aggroedTime = Time.time;
        _takeDamagedEntity = attacker;
        SearchTarget.SetTarget(attacker);
    }

    private void OnStartAttack(Vector2 direction)
    {
        if (NetworkServer.active)
        {
            MovementAnimation.OnIsAttackingChanged(true);
        }
    }

    private void OnEndAttack(Vector2 direction)
    {
        if (NetworkServer.active)
        {
            MovementAnimation.OnIsAttackingChanged(false);
        }
    }

    /// <summary>
    /// Stops the attack on every peer and credits a kill when a player dealt the killing hit.
    /// </summary>
    private void OnClientDead(AttackEvent attack)
    {
        Attack.Status = AttackStatus.Stop;
        if (attack.attacker is Player player)
        {
            GameStatistic.AddScore(player, StatisticType.Kill, 1);
        }
    }

    /// <summary>
    /// 일정 시간마다 대상을 찾습니다. 공격 진행중일 경우 끝날 때까지 기다립니다.
    /// </summary>
    protected virtual async UniTask FindTargetLoop(CancellationToken cancellationToken)
    {
        while (cancellationToken.IsCancellationRequested == false)
        {
            await UniTask.Delay(1000, DelayType.Realtime, PlayerLoopTiming.Update, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // A locked target survives every one-second tick until AggroTime has passed since the
            // last refresh, and never during an attack.
            await UniTask.WaitUntil(() => Attack.Status != AttackStatus.Attacking 
                                          && Time.time - _aggroedTime >= AggroTime, PlayerLoopTiming.Update, cancellationToken);
            
            _takeDamagedEntity = null;
            
            SearchTarget.Search(isAttackSearch: true);
        }
    }
    
    /// <summary>
    /// 공격을 할 수 있다면, 일정 시간마다 공격을 실행합니다.
    /// </summary>
    protected virtual async UniTask AttackLoop(CancellationToken cancellationToken)
    {
        // The loop ends once the entity dies, and a new start is needed to resume it.
        await UniTask.WaitUntil(() => LivingEntity.IsDead == false, PlayerLoopTiming.Update, cancellationToken);

        while (cancellationToken.IsCancellationRequested == false && LivingEntity.IsDead == false)
        {
            await UniTask.Yield(cancellationToken);

            if (MonsterStateController.CanAttack)
            {
                if (SearchTarget.TargetEntity != null)
                {
                    // Out of chase range, continue skips both waits below, so the range is checked
                    // again after the next frame's Yield.
                    if (Vector2.Distance(transform.position, SearchTarget.TargetEntity.transform.position) > SearchTarget.ChaseRange)
                    {
                        continue;
                    }
                    var dir = (SearchTarget.TargetEntity.transform.position - transform.position).normalized;
                        
                    if (SearchTarget.TargetEntity is Player targetPlayer
                        && targetPlayer.Item.Holder != null && targetPlayer.Item.Holder.IsSearchAbleHolder
                        && targetPlayer.Item.Holder.GetComponentInParent<Vine>() is {} vine)
                    {
                        // For a player held by a searchable holder under a Vine, the aim is the
                        // midpoint, e.g. vine (4,0), player (2,2), monster (0,0): midpoint (3,1) →
                        // (0.95, 0.32).
                        dir = ((vine.transform.position + targetPlayer.transform.position) / 2f - transform.position).normalized;
                    }
                    
                    MonsterAttack?.ExecuteAttackAction();
                    Attack.Execute(dir);
                }
            }
                
            // Each pass, with or without an attack, waits until attacking is allowed and then
            // attackSpareTime seconds.
            await UniTask.WaitUntil(() => MonsterStateController.CanAttack, PlayerLoopTiming.Update, cancellationToken);

            await UniTask.WaitForSeconds(attackSpareTime, false, PlayerLoopTiming.Update, cancellationToken);
        }
    }

    private void OnDisable()
    {
        _findTargetCancellationTokenSource?.Cancel();
        _attackCancellationTokenSource?.Cancel();
    }

    [SerializeField]
    [FormerlySerializedAs("AttackSpareTime")]
    protected float attackSpareTime;
    
    protected MonsterStateController MonsterStateController;
}
