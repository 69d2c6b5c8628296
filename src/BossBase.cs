/*
 * Runs a networked boss monster on a Mirror server. A server-only attack loop keeps choosing a
 * usable skill from the child BossSkillHolder components, runs it and any chained follow-up
 * skills, then waits a spare time before choosing again. While the boss may move, a separate
 * find-target loop searches for targets every three seconds. Groggy, pause, freeze and death break
 * into this flow: they cancel the attack and groggy token sources, stop skills and switch movement
 * state through MonsterStateController, and groggy also caps damage taken. A 300-second awaken
 * countdown, started on spawn, switches the boss to awaken-only skills when it ends. Phase,
 * sorting order, groggy effects and death visuals reach clients through ClientRpc calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Data;
using CyvaVan.Data;
using CyvaVan.Util;
using CyvaVan.Util.Preset;
using Mirror;
using R3;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

# pragma warning disable CS4014
[PrefabLabel("BossBase")]
public class BossBase : LivingEntityComponent, IPoolable, IPingable, ISummonable, ILivingEntityAnimation, IWithData<MonsterEntity>
{
    #region Variables

    /// <summary>
    /// Animator parameter hashes are computed once and shared by every boss, so the animator is
    /// never driven by string names.
    /// </summary>
    protected static readonly int DeadHash = Animator.StringToHash( "IsDead");
    protected static readonly int GroggyHash = Animator.StringToHash("Groggy");
    protected static readonly int GroggyTriggerHash = Animator.StringToHash("GroggyTrigger");
    protected Attack Attack;
    [HideInInspector] public BossMove BossMove;
    [HideInInspector] public SearchTarget SearchTarget;

    /// <summary>
    /// Starts as an empty array, so ChaseRange and the skill loops see zero skills instead of null
    /// until Awake fills it from the children.
    /// </summary>
    protected BossSkillHolder[] BossSkills = Array.Empty<BossSkillHolder>();
    protected Entity AttackingTargetEntity;
    [HideInInspector] public BossWatch BossWatch;

    /// <summary>
    /// Set in OnEnable. OnDisable clears it only if it still points at this boss, so when several
    /// bosses exist the one enabled last is the one held here.
    /// </summary>
    public static BossBase Instance { get; private set; }

    private BossStatus _bossStatus = BossStatus.Idle;
    public BossStatus BossStatus { get => _bossStatus; set => _bossStatus = value; }
    private SortingGroup _sortingGroup;

    [HideInInspector] public BossMadController BossMadController;

    /// <summary>
    /// AttackLoopStart replaces this source each time the loop restarts. Cancelling it ends the
    /// AttackLoop that was started with it.
    /// </summary>
    private CancellationTokenSource _attackCancellationTokenSource = new();
    protected CancellationTokenSource AttackCancellationTokenSource => _attackCancellationTokenSource;
    /// <summary>
    /// ResetBoss recreates this source, linked to destroyCancellationToken. It is cancelled on
    /// despawn and in OnRpcDead.
    /// </summary>
    private CancellationTokenSource _lifetimeCancellationTokenSource = new();
    private CustomNetworkAnimator _bossAnimator;
    /// <summary>
    /// Found among the children on first access and cached after that.
    /// </summary>
    public CustomNetworkAnimator BossAnimator => _bossAnimator ??= GetComponentInChildren<CustomNetworkAnimator>();

    private float _bossSpawnedTime;

    public CancellationToken LifetimeCancellationToken => _lifetimeCancellationTokenSource.Token;

    /// <summary>
    /// Seconds AttackLoop waits after each skill chain. Awake copies the inspector value into
    /// _originSkillSpareTime so ResetSkillSpareTime can restore it.
    /// </summary>
    [SerializeField] protected float SkillSpareTime = 1f;

    /// <summary>
    /// Phase and ReactivePhase are always written together. SetPhase writes them on the server and
    /// pushes the value to clients through RpcSetPhase.
    /// </summary>
    protected int Phase = 1;
    public ReactiveProperty<int> ReactivePhase { get; } = new(1);

    public int CurrentPhase => Phase;

    public List<LivingEntity> SummonedEntities { get; } = new();

    public virtual void SetPhase(int phase)
    {
        Phase = phase;
        ReactivePhase.Value = phase;
        RpcSetPhase(phase);
    }

    [ClientRpc]
    private void RpcSetPhase(int phase)
    {
        // On a host, SetPhase has already written both values, so the RPC only applies them on
        // pure clients.
        if (NetworkServer.active) return;
        Phase = phase;
        ReactivePhase.Value = phase;
    }

    /// <summary>
    /// Compares the health fraction with one half. For example, 400 health of 1000 max gives 0.4,
    /// so the boss can rage; 500 of 1000 gives 0.5, so it cannot.
    /// </summary>
    public virtual bool IsRageAble => CurrentEntity.Health / CurrentEntity.Stat.MaxHealth.Value < 0.5f;

    #endregion
    
    #region Awaken
    
    public virtual bool IsAwakened => _isAwakened.Value;
    private readonly ReactiveProperty<bool> _isAwakened = new(false);
    private const float AwakenTime = 300f;
    private const float ShoutTime = 5f;
    
    /// <summary>
    /// SyncVars, so clients can read the countdown. Only the server runs the timer that writes
    /// them.
    /// </summary>
    [SyncVar] private float _awakenTimer;
    [SyncVar] private bool _isAwakenTimerActive;

    public float AwakenTimeRemaining => _awakenTimer;
    public bool IsAwakenTimerActive => _isAwakenTimerActive;
    
    private bool _hasShownWarning;
    private CancellationTokenSource _awakenCancellationTokenSource;
    
    private void StartAwakenTimer()
    {
        // The countdown drops by one each second. Starting at 300, the warning fires after 295
        // ticks, when the timer reads 5 (at most ShoutTime), and awakening fires after 300 ticks,
        // when it reaches 0.
        _awakenTimer = AwakenTime;
        _hasShownWarning = false;
        _isAwakenTimerActive = true;
        
        // Linked to destroyCancellationToken, so destroying the GameObject also ends the
        // countdown. StopAwakenTimer can cancel it on its own.
        _awakenCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        UpdateAwakenTimerAsync().Forget();
    }
    
    /// <summary>
    /// Clearing _isAwakenTimerActive makes a running countdown loop exit at its next check, so
    /// awakening is not triggered a second time by the timer.
    /// </summary>
    public void ForceAwaken()
    {
        _awakenTimer = 0;
        _isAwakenTimerActive = false;
        TriggerAwakening();
    }
    
    private async UniTask UpdateAwakenTimerAsync()
    {
        while (_isAwakenTimerActive && _awakenCancellationTokenSource != null && !_awakenCancellationTokenSource.IsCancellationRequested)
        {
            await UniTask.WaitForSeconds(1f, cancellationToken: _awakenCancellationTokenSource.Token);

            // If the boss dies, the countdown stops without awakening it.
            if (!_isAwakenTimerActive || CurrentEntity.IsDead)
                break;

            _awakenTimer -= 1f;

            if (_awakenTimer <= 0f)
            {
                _awakenTimer = 0f;
                _isAwakenTimerActive = false;
                TriggerAwakening();
                break;
            }

            // Fires at most once per countdown, because StartAwakenTimer resets _hasShownWarning.
            if (_awakenTimer <= ShoutTime && !_hasShownWarning)
            {
                _hasShownWarning = true;
                ShowAwakenWarning();
            }
        }
    }

    private void ShowAwakenWarning()
    {
        // Only the server creates the shout text.
        if (!NetworkServer.active) return;
        NPCTextManager.Instance.CreateNPCText(transform.position, new LanguageNetworkString("Script_BossAwaken"), 3f, NPCTextType.Shout);
    }

    /// <summary>
    /// The base version only raises the flag. GetUseableSkills reads that flag to swap the whole
    /// skill pool to awaken-only skills.
    /// </summary>
    protected virtual void TriggerAwakening()
    {
        _isAwakened.Value = true;
    }

    private void StopAwakenTimer()
    {
        _isAwakenTimerActive = false;
        // Uses null-conditional calls because the timer may never have been started, or may
        // already have been stopped.
        _awakenCancellationTokenSource?.Cancel();
        _awakenCancellationTokenSource?.Dispose();
        _awakenCancellationTokenSource = null;
    }
    
    #endregion
    
    #region Sealing
    /// <summary>
    /// BeforeSkill is the skill most recently chosen. UsingSkill exposes it, animation events are
    /// forwarded to it, and AttackLoop follows its NextSkill chain.
    /// </summary>
    protected BossSkillHolder BeforeSkill;
    /// <summary>
    /// UseThisSkill sets this when the skill it uses has IsNovationExcludedSkill. It is left out
    /// whenever more than one skill is a candidate.
    /// </summary>
    protected BossSkillHolder ExcludedSkill = null;

    public void SetBeforeSkill(BossSkillHolder bossSkillHolder)
    {
        BeforeSkill = bossSkillHolder;
    }
    #endregion

    #region Ping
    
    [SyncVar(hook = nameof(OnPingTypeChanged))] 
    private PingType pingType;
    // The setter Mirror's weaver makes for a [SyncVar]: set the field, run the hook on a change.
    public PingType NetworkpingType
    {
        get => pingType;
        set { if (pingType == value) return; var old = pingType; pingType = value; OnPingTypeChanged(old, value); }
    }
    
    /// <summary>
    /// The setter goes through NetworkpingType, so the hook also runs when the value changes on the
    /// server.
    /// </summary>
    public PingType PingType { get => pingType; set => NetworkpingType = value; }
    public SummonType SummonType { get; set; }
    
    private void OnPingTypeChanged(PingType old, PingType newPing)
    {
        // Only bosses that show an HP bar update its slider style.
        if (CurrentEntity.IsShowHpBar)
            OnPingTypeChangedAsync(newPing).Forget();
    }

    private async UniTask OnPingTypeChangedAsync(PingType newPing)
    {
        // The hook can fire before the HP slider exists, so this waits frame by frame until it
        // appears.
        await UniTask.WaitUntil(() => CurrentEntity.HpSlider != null);
        CurrentEntity.HpSlider?.ChangeSliderType(newPing);
    }
    #endregion
    
    #region MonsterData

    private MonsterEntity _data;

    public MonsterEntity Data
    {
        get
        {
            // Looked up once, by the Id of the entity's data, and cached. The setter can replace
            // the cached value.
            _data ??= Database.Search<MonsterEntity>(CurrentEntity.Data.Id);

            return _data;
        }
        set
        {
            _data = value;
        }
    }
    public EntityType FirstTargetType => Data.FirstTargetType;

    private MonsterStateController _monsterStateController;
    public MonsterStateController MonsterStateController => _monsterStateController ??= GetComponent<MonsterStateController>();

    #endregion
    
    #region Legacy
    [HideInInspector] public Transform CalculateCenter;
    public bool LockMove = false;
    #endregion

    #region Groggy

    /// <summary>
    /// If left empty, the groggy effect attaches to CalculateCenter instead.
    /// </summary>
    [SerializeField] private Transform _groggyEffectTransform;
    [SerializeField] public float GroggyTime = 4f;
    protected float _groggyAccumulatedDamage = 0f;
    /// <summary>
    /// Fraction of max health the boss can lose during one groggy. A value of 1 or more turns the
    /// cap off.
    /// </summary>
    [SerializeField] protected float _groggyMaxDamageRatio = 0.3f;
    /// <summary>
    /// A value of -1 means no floor is set. It is a SyncVar so clients can read the floor while the
    /// damage cap is active.
    /// </summary>
    [SyncVar] private float _groggyHpFloor = -1f;

    public float GroggyHpFloor => _groggyHpFloor;

    /// <summary>
    /// OnGroggy replaces this source on each groggy. Cancelling it cuts the groggy wait short.
    /// </summary>
    protected CancellationTokenSource GroggyCancellationTokenSource = new();

    public readonly LazyAddressable<GameObject> GroggyEffect = new("BossStunEffect");
    private GameObject _groggyEffectCache;

    public Action OnGroggyEvent;
    
    public void GoGoGroggy()
    {
        if (CurrentEntity.IsDead) return;
        GoGroggy().Forget();
    }

    /// <summary>
    /// Waits up to groggyTime seconds, polling each frame. Once an IsImportantThenGroggy skill
    /// passes the filter, it waits at most one more second and ends. For example, with groggyTime 4
    /// and such a skill ready at 1 s, groggy ends at 2 s; if the skill is ready at 3.5 s, it waits
    /// min(0.5, 1) and ends at 4 s.
    /// </summary>
    protected virtual async UniTask GroggyWait(float groggyTime)
    {
        float groggyStart = Time.time;
        if (GroggyCancellationTokenSource == null) return;
        while (Time.time - groggyStart < groggyTime && !GroggyCancellationTokenSource.IsCancellationRequested)
        {
            await UniTask.Yield(GroggyCancellationTokenSource.Token);

            var skills = GetUseableSkills().Where(x => x.IsImportantThenGroggy).ToArray();
            // Re-targets the boss onto its own position every frame, so it stays in place while
            // groggy.
            BossMove?.SetDestination(CurrentEntity.transform.position);
            // Uses the same filter as UseSkill: with several candidates ExcludedSkill is dropped,
            // and a single candidate is kept only if CheckTargetExist finds it a target.
            skills = skills.Where(x => skills.Length != 1 ? x != ExcludedSkill : CheckTargetExist(x)).ToArray();

            if (skills.Length > 0)
            {
                await UniTask.WaitForSeconds(Mathf.Min(groggyTime - (Time.time - groggyStart), 1f), cancellationToken: GroggyCancellationTokenSource.Token);
                break;
            }
        }
    }

    /// <summary>
    /// The finally block runs OnGroggyEnd whether the wait finishes, ends early or is cancelled.
    /// OnGroggyEnd itself does nothing if the boss is dead.
    /// </summary>
    public virtual async UniTask GoGroggy()
    {
        if (CurrentEntity.IsDead) return;

        OnGroggy();

        try
        {
            await GroggyWait(GroggyTime);
        }
        catch (OperationCanceledException)
        {

        }
        finally
        {
            OnGroggyEnd();
        }
    }

    /// <summary>
    /// Stops both the running attack loop and any current groggy wait.
    /// </summary>
    public virtual void CancelCancellationToken()
    {
        _attackCancellationTokenSource?.Cancel();
        GroggyCancellationTokenSource?.Cancel();
    }

    protected virtual void OnGroggy()
    {
        // Cancels the previous groggy wait before making a new source, so a repeated groggy ends
        // the earlier wait.
        CancelCancellationToken();

        GroggyCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        MonsterStateController.AddStateCondition(MonsterState.Groggy);

        // The effect RPC and the damage cap are started only on the server.
        if (NetworkServer.active)
        {
            RpcGroggyEffect();
            InitGroggyDamageLimit();
        }
        
        // Skills stop, and the find-target loop is cancelled, before the groggy animation starts.
        StopAllSkills();
        WhenNotMove();

        OnGroggyEvent?.Invoke();

        // The bool holds the groggy pose while the trigger starts the transition into it.
        BossAnimator.SetBool(GroggyHash, true);
        BossAnimator.SetTrigger(GroggyTriggerHash);
    }
    protected virtual void OnGroggyEnd()
    {
        // If the boss died during groggy, its death state is left untouched.
        if (CurrentEntity == null || CurrentEntity.IsDead) 
            return;

        MonsterStateController.RemoveStateCondition(MonsterState.Groggy);
        RpcRemoveGroggyEffect();

        if (NetworkServer.active)
        {
            // Removes the groggy damage cap by clearing the entity's damage modifier and the
            // synced floor.
            CurrentEntity.RealDamageModifier = null;
            GroggyHpFloorReset();
        }

        if (BossAnimator != null)
            BossAnimator.SetBool(GroggyHash, false);

        // Restarts the attack loop and movement that OnGroggy stopped.
        AttackLoopStart();
        WhenMove();
    }

    protected virtual void InitGroggyDamageLimit()
    {
        _groggyAccumulatedDamage = 0f;

        // Example: with max health 10000 and ratio 0.3, the limit is 3000. At 6000 health the
        // floor is 3000; at 2000 health it is max(0, -1000), which is 0.
        if (_groggyMaxDamageRatio < 1f)
        {
            float limitAmount = CurrentEntity.Stat.MaxHealth.Value * _groggyMaxDamageRatio;
            _groggyHpFloor = Mathf.Max(0f, CurrentEntity.Health - limitAmount);

            CurrentEntity.RealDamageModifier = OnGroggyDamageModifier;
        }
    }

    protected virtual void GroggyHpFloorReset()
    {
        _groggyHpFloor = -1f;
    }

    /// <summary>
    /// Lets damage through only until the per-groggy budget is used up. With max health 10000 and
    /// ratio 0.3 the budget is 3000. If 2500 is already taken and a hit of 800 arrives, 500 is
    /// allowed and the total becomes 3000; every later hit returns 0.
    /// </summary>
    protected virtual float OnGroggyDamageModifier(AttackEvent attackEvent, float realDamage)
    {
        float maxAllowed = CurrentEntity.Stat.MaxHealth.Value * _groggyMaxDamageRatio;
        float remaining = maxAllowed - _groggyAccumulatedDamage;

        if (remaining <= 0f)
            return 0f;

        float allowedDamage = Mathf.Min(realDamage, remaining);
        _groggyAccumulatedDamage += allowedDamage;

        return allowedDamage;
    }
    
    [ClientRpc]
    protected virtual void RpcGroggyEffect()
    {
        if (CurrentEntity.IsDead) return;

        Transform parentTransform = _groggyEffectTransform;
        
        if (parentTransform == null)
            parentTransform = CalculateCenter;

        // Releases any earlier effect back to the pool, so repeated groggies do not stack effects.
        if (_groggyEffectCache)
            PoolManager.Release(_groggyEffectCache);

        Effect effect = EffectManager.Instance.CreateEffect(GroggyEffect.Value, parentTransform.position, Vector2.zero);
        
        // The effect follows the groggy transform and is also parented to it with unit scale and
        // no local rotation.
        effect.SetTarget(parentTransform, false);
        
        _groggyEffectCache = effect.gameObject;
        _groggyEffectCache.transform.localScale = Vector3.one;
        _groggyEffectCache.transform.SetParent(parentTransform);
        _groggyEffectCache.transform.localRotation = Quaternion.identity;
    }

    [ClientRpc]
    protected void RpcRemoveGroggyEffect()
    {
        ClientRemoveGroggyEffect();
    }

    /// <summary>
    /// Called through the RPC and also directly from ResetBoss and OnRpcDead. It releases the
    /// cached effect at most once and clears the reference.
    /// </summary>
    private void ClientRemoveGroggyEffect()
    {
        if (_groggyEffectCache != null)
            PoolManager.Release(_groggyEffectCache);
        _groggyEffectCache = null;
    }
    #endregion

    #region Chase

    /// <summary>
    /// Returns the smallest SkillRange among the skills whose conditions pass against the current
    /// target, with distance ignored. Otherwise it returns the SearchTarget range. For example, if
    /// usable skills have ranges 3 and 8, the boss chases to 3.
    /// </summary>
    public virtual float ChaseRange
    {
        get
        {
            if (BossSkills.Length == 0 || SearchTarget.TargetEntity == null)
                return SearchTarget.ChaseRange;

            float range = float.MaxValue;

            foreach (var item in BossSkills)
            {
                if (CheckSkillCondition(item, SearchTarget.TargetEntity, true) && item.SkillRange < range)
                    range = item.SkillRange;
            }

            if (range == float.MaxValue)
                return SearchTarget.ChaseRange;

            return range;
        }
    }
    #endregion

    public BossSkillHolder UsingSkill => BeforeSkill;

    #region UnityCallback

    /// <summary>
    /// Records the inspector SkillSpareTime before anything else can change it.
    /// </summary>
    protected override void Awake()
    {
        _originSkillSpareTime = SkillSpareTime;
        
        base.Awake();
        
        // Distance checks and the fallback groggy effect use CalculateCenter, so it defaults to
        // the boss's own transform.
        if (CalculateCenter == null)
            CalculateCenter = transform;

        Attack = GetComponent<Attack>();
        
        BossMove = GetComponent<BossMove>();
        BossWatch = GetComponent<BossWatch>();
        SearchTarget = GetComponent<SearchTarget>();
        BossSkills = GetComponentsInChildren<BossSkillHolder>();
        _sortingGroup = GetComponent<SortingGroup>();
        BossMadController = GetComponent<BossMadController>();
        
        // These subscriptions apply the spawn stat multipliers and turn off the mad state on
        // death.
        CurrentEntity.OnStatInitialized += OnStatInitialized;
        CurrentEntity.OnLivingEntityDead += OnLivingEntityDead;
    }

    private void OnLivingEntityDead(LivingEntity entity)
    {
        BossMadController?.MadOff();
    }

    private void Start()
    {
        // Keeps animator state when the object is disabled, for example while it sits in the pool.
        BossAnimator.Animator.keepAnimatorStateOnDisable = true;
        CurrentEntity.OnClientDeadEvent += OnClientDead;
        CurrentEntity.OnFreezeChanged += OnFreezeChanged;
    }

    private void OnEnable()
    {
        Instance = this;
    }

    private void OnDisable()
    {
        if (Instance == this)
            Instance = null;
    }

    /// <summary>
    /// Only the server, and only for AI-team bosses, scales max health and attack damage by the
    /// wave or floor multipliers and records the spawn time.
    /// </summary>
    protected virtual void OnStatInitialized()
    {
        if (!NetworkServer.active) return;
        if (CurrentEntity.Team != TeamType.AI) return;

        var (multiplier, attackMultiplier) = GetCurrentMultipliers();

        CurrentEntity.Stat.MaxHealth.AddStatModifier(new StatModifierMultiplicative(this, multiplier, StatOrderType.PercentAdditive));
        CurrentEntity.Stat.AttackDamage.AddStatModifier(new StatModifierMultiplicative(this, attackMultiplier, StatOrderType.PercentAdditive));
        _bossSpawnedTime = Time.time;
    }
    /// <summary>
    /// Returns (1, 1) when there is no WaveManager or Underworld floor, or when the current wave
    /// has no data. The wave health multiplier is read from the entry whose key matches the room
    /// player count.
    /// </summary>
    public static (float hp, float attack) GetCurrentMultipliers()
    {
        float multiplier = 1;
        float attackMultiplier = 1;
        if (WaveManager.IsExist)
        {
            if (WaveManager.Instance.CurrentWaveInfo.Data == null) return (1f, 1f);
            multiplier = WaveManager.Instance.CurrentWaveInfo.Data.BossMaxHealthMultiplier.FirstOrDefault(x => x.Key == PlayerManager.RoomPlayerCount).Value;
            attackMultiplier = WaveManager.Instance.CurrentWaveInfo.Data.BossAttackDamageMultiplier;
        }
        else if (Floor.Underworld.IsExist)
        {
            multiplier = Floor.Underworld.Instance.CurrentFloorInfo.BossMaxHealthMultiplier;
            attackMultiplier = Floor.Underworld.Instance.CurrentFloorInfo.BossAttackDamageMultiplier;
        }

        return (multiplier, attackMultiplier);
    }

    private void OnFreezeChanged(bool isFreeze)
    {
        if (isFreeze) 
            StopAllSkills();
    }
    
    #endregion
    
    #region Pause

    public event Action<bool> OnPauseChangedEvent;

    private bool _pauseBoss = false;
    /// <summary>
    /// Pausing cancels the attack loop, stops skills and movement, and makes the boss invincible.
    /// Unpausing reverses this and restarts both loops. Each set runs its branch even if the value
    /// did not change.
    /// </summary>
    public bool PauseBoss
    {
        get => _pauseBoss;
        set
        {
            _pauseBoss = value;
            BossMove.OnPauseValueChanged(value);
            OnPauseChangedEvent?.Invoke(value);
            if (value)
            {
                _attackCancellationTokenSource?.Cancel();
                StopAllSkills();
                WhenNotMove();
                CurrentEntity.IsInvincible = true;
                BossMove.IsStopped = true;
            }
            else
            {
                BossMove.IsStopped = false;
                CurrentEntity.IsInvincible = false;
                AttackLoopStart();
                WhenMove();
            }
        }
    }
    #endregion

    #region FindTargetLoop

    [SerializeField] public bool isResetSortingOrderAfterSkill = true;
    
    private CancellationTokenSource _findTargetCancellationTokenSource = new();
    protected virtual void WhenMove()
    {
        MonsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
        StartFindTargetLoop();
    }
    protected virtual void StartFindTargetLoop()
    {
        // Cancels any running loop before starting a new one, so at most one find-target loop is
        // driven from this field.
        _findTargetCancellationTokenSource.Cancel();
        _findTargetCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        FindTargetLoop(_findTargetCancellationTokenSource).Forget();
    }
    /// <summary>
    /// Stops target searching and blocks movement through a state condition, then lets BossMove
    /// react right away.
    /// </summary>
    protected virtual void WhenNotMove()
    {
        _findTargetCancellationTokenSource.Cancel();
        MonsterStateController.AddStateCondition(MonsterState.StopMoveDuringAttack);
        BossMove.UpdateMove();
    }

    /// <summary>
    /// ResetBoss attaches this to every skill holder. The end of a skill then travels through a
    /// Command and a ClientRpc.
    /// </summary>
    protected virtual void OnSkillEnd(BossSkillHolder bossSkillHolder)
    {
        if (!NetworkServer.active) return;
        WaitCmdSkillEnd();
    }

    [Command(requiresAuthority = false)]
    private void WaitCmdSkillEnd()
    {
        WaitRpcSkillEnd();
    }
    [ClientRpc]
    private void WaitRpcSkillEnd()
    {
        // Only the server instance straightens the boss, refreshes its target and sets status back
        // to Idle. That last step releases the WaitUntil in AttackLoop.
        if (NetworkServer.active)
        {
            RpcFixBossAngle();
            this.SearchTarget.Search(true); 
            _bossStatus = BossStatus.Idle;
        }
    }
    private bool CheckAbs(float value)
    {
        // Euler angles run from 0 to 360, so a small negative tilt such as -2 reads as 358 and
        // also counts as more than 5.
        return Mathf.Abs(value) > 5f;
    }
    [ClientRpc]
    private void RpcFixBossAngle()
    {
        if (CheckAbs(transform.eulerAngles.x) || CheckAbs(transform.eulerAngles.y))
        {
            transform.rotation = Quaternion.identity;
        }
    }

    #endregion

    #region AttackLoop

    public bool ShowHpSlider => _showHpSlider;
    [SerializeField] private bool _showHpSlider = true;
    
    /// <summary>
    /// Two yields and a wait for unpause come before the first pick. Each cycle then uses a skill,
    /// runs its NextSkill chain, waits SkillSpareTime, and waits until the boss is not frozen.
    /// </summary>
    private async UniTask AttackLoop(CancellationTokenSource cancellationTokenSource)
    {
        await UniTask.Yield(cancellationTokenSource.Token);
        await UniTask.Yield(cancellationTokenSource.Token);
        await UniTask.WaitUntil(() => !PauseBoss,
            cancellationToken: cancellationTokenSource.Token);
        while (!cancellationTokenSource.IsCancellationRequested)
        {
            UseSkill();

            // Waits until the chosen skill has finished. If UseSkill found nothing, it set the
            // status to Move, so this wait passes at once.
            await UniTask.WaitUntil(() =>
                _bossStatus != BossStatus.Attack && (BeforeSkill == null || !BeforeSkill.UsingSkill),
                cancellationToken: cancellationTokenSource.Token);

            // Chained follow-ups run only while the boss is grounded and not frozen.
            while (BeforeSkill != null && BeforeSkill.NextSkill.Length > 0 && !CurrentEntity.IsFreeze && CurrentEntity.IsGroundedEntity)
            {
                // Several holders may share the NextSkill Id, so one of them is picked at random.
                var nextSkillHolder = BossSkills.Where(x => x.Data.Id == BeforeSkill.NextSkill).RandomPick();
                // The chain ends if no holder matches or if the follow-up's awaken-only flag
                // differs from the current skill's.
                if (nextSkillHolder == null || BeforeSkill.isAwakenOnlySkill != nextSkillHolder.isAwakenOnlySkill) break;
                UseThisSkill(nextSkillHolder);
                await UniTask.WaitUntil(() =>
                    _bossStatus != BossStatus.Attack && (BeforeSkill == null || !BeforeSkill.UsingSkill),
                    cancellationToken: cancellationTokenSource.Token);
            }
            
            await UniTask.WaitForSeconds(SkillSpareTime, cancellationToken: cancellationTokenSource.Token);
            
            SkillSpareEnd();
            
            await UniTask.WaitUntil(() => !CurrentEntity.IsFreeze, cancellationToken: cancellationTokenSource.Token);
            await UniTask.Yield(cancellationTokenSource.Token);
        }
    }
    
    protected virtual void SkillSpareEnd(){}
    /// <summary>
    /// When no skill is running, this looks for the closest attack target. During a skill, it uses
    /// that skill's target type without the final flag. It repeats every 3 seconds.
    /// </summary>
    protected virtual async UniTask FindTargetLoop(CancellationTokenSource cancellationTokenSource)
    {
        while (!cancellationTokenSource.IsCancellationRequested)
        {
            if (UsingSkill == null || !UsingSkill.UsingSkill)
            {
                this.SearchTarget.Search(CurrentEntity.AttackTargets, true, TargetType.CloseTarget, true);
            }
            else
            {
                this.SearchTarget.Search(UsingSkill.Data.SkillTargetType, true, UsingSkill.TargetType, false);
            }

            await UniTask.WaitForSeconds(3f, cancellationToken: cancellationTokenSource.Token);
            await UniTask.Yield();
        }
    }
    #endregion
    
    #region Pooling
    /// <summary>
    /// Rebuilds the lifetime token, wires each skill holder and resets phase on every peer.
    /// Everything after the server check resets only server-side state.
    /// </summary>
    protected virtual void ResetBoss()
    {
        _lifetimeCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        
        foreach (var skillHolder in BossSkills)
        {
            skillHolder.Init(this, BossMove, BossWatch, BossAnimator);
            // The callback is assigned, not added, so each reset replaces any earlier handler.
            skillHolder.OnSkillEnd = OnSkillEnd;
        }

        if (BossMove?.NetworkTransformBase!=null)
            BossMove.NetworkTransformBase.enabled = true;
        
        ClientRemoveGroggyEffect();
        Phase = 1;
        ReactivePhase.Value = 1;

        // Clients stop here. Status, skills, awaken timer and movement are server-owned.
        if (!NetworkServer.active) return;
        
        StopAwakenTimer();
        MonsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
        BossMove?.SetDestination(transform.position);
        Phase = 1;
        ResetSkillSpareTime();
        _bossStatus = BossStatus.Idle;
        ResetAllSkills();
        BeforeSkill = null;
    }
    
    private float _originSkillSpareTime;
    
    public void ResetSkillSpareTime()
    {
        SkillSpareTime = _originSkillSpareTime;
    }

    #endregion

    #region AnimationEvent

    /// <summary>
    /// Animation events do something only on the server, and only while BeforeSkill is still
    /// running its skill.
    /// </summary>
    public void OnAttack()
    {
        if (!BeforeSkill || !NetworkServer.active) return;
        
        if (BeforeSkill.UsingSkill)
            BeforeSkill.OnAttack();
    }
    public void OnAttack2()
    {
        if (!BeforeSkill || !NetworkServer.active) return;
        
        if (BeforeSkill.UsingSkill)
            BeforeSkill.OnAttack2();
    }

    public void OnAttackEnd()
    {
        if (!BeforeSkill || !NetworkServer.active) return;
        
        if (BeforeSkill.UsingSkill)
            BeforeSkill.OnAttackEnd();
    }

    public void OnAnimationDamaging()
    {
        if (!BeforeSkill || !NetworkServer.active) return;
        
        if (BeforeSkill.UsingSkill)
            BeforeSkill.OnAnimationDamaging();
    }

    public void OnAnimationStopDamaging()
    {
        if (!BeforeSkill || !NetworkServer.active) return;
        
        if (BeforeSkill.UsingSkill)
            BeforeSkill.OnAnimationStopDamaging();
    }

    public virtual void OnCreateEffect()
    {
        if (!BeforeSkill || !NetworkServer.active) return;
        
        if (BeforeSkill.UsingSkill)
            BeforeSkill.OnCreateEffect();
    }

    #endregion
    
    #region Skill

    /// <summary>
    /// Resets every skill holder and sets the phase field back to 1.
    /// </summary>
    private void ResetAllSkills()
    {
        Phase = 1;
        foreach (var item in BossSkills) item.SkillReset();
    }

    /// <summary>
    /// The server sets the order and tells clients, and RpcSortingOrder skips the host, which has
    /// already applied it.
    /// </summary>
    public void SetSortingOrder(int order)
    {
        if (!NetworkServer.active) return;

        _sortingGroup.sortingOrder = order;
        RpcSortingOrder(order);
    }

    [ClientRpc]
    private void RpcSortingOrder(int order)
    {
        if (NetworkServer.active) return;

        _sortingGroup.sortingOrder = order;
    }
    
    protected virtual bool CheckTargetExist(BossSkillHolder x)
    {
        // 타겟 서치가 되는지 확인하는 조건들 (!사정거리 체크는 SearchTarget에서 하는중!)
        if (x.IsNotNeedTarget) return true;
        if (SearchTarget.Search(x.Data.SkillTargetType, false, x.TargetType, false)) return true;

        return false;
    }
    /// <summary>
    /// Candidates pass the same filter as GroggyWait. If none remain, the boss switches to moving,
    /// once per change. A pending NextSkill goes first. Otherwise the lowest Priority value wins,
    /// and ties are broken by weighted random on SkillRatio. For example, ratios 2 and 3 give a
    /// roll in [0, 5]; a roll of 3.6 gives 1.6 after the first and -1.4 after the second, so the
    /// second is picked.
    /// </summary>
    protected virtual bool UseSkill()
    {
        if (PauseBoss) return false;
        if (CurrentEntity.IsDead) return false;

        var skills = GetUseableSkills();
        skills = skills.Where(x => skills.Length != 1 ? x != ExcludedSkill : CheckTargetExist(x)).ToArray();

        if (skills.Length == 0)
        {
            if (_bossStatus != BossStatus.Move)
            {
                WhenMove();
                _bossStatus = BossStatus.Move;
            }

            return false;
        }

        if (BeforeSkill != null && BeforeSkill.NextSkill.Length > 0)
        {
            var nextSkill = BossSkills.FirstOrDefault(x => x.Data.Id == BeforeSkill.NextSkill);
            
            if (nextSkill != null)
            {
                return UseThisSkill(nextSkill);
            }
        }

        int minPriority = skills.Min(x => x.Priority);
        skills = skills.Where(x => x.Priority == minPriority).ToArray();

        float nowPoint = Random.Range(0f, skills.Sum(x => x.SkillRatio));

        foreach (var bossSkillHolder in skills)
        {
            nowPoint -= bossSkillHolder.SkillRatio;
            if (nowPoint <= 0)
            {
                return UseThisSkill(bossSkillHolder);
            }
        }

        return false;
    }
    
    /// <summary>
    /// Sets BeforeSkill and the Attack status before the target check. If there is no target and
    /// the skill needs one, it reverts to Idle and moving and returns false.
    /// </summary>
    private bool UseThisSkill(BossSkillHolder skillToUse)
    {
        BeforeSkill = skillToUse;

        if(skillToUse.IsNovationExcludedSkill) 
            ExcludedSkill = skillToUse;

        WhenNotMove();

        _bossStatus = BossStatus.Attack;

        SearchTarget.Search(skillToUse.Data.SkillTargetType, true, skillToUse.TargetType, true);

        if (SearchTarget.TargetEntity == null && !skillToUse.IsNotNeedTarget)
        {
            _bossStatus = BossStatus.Idle;
            WhenMove();
            return false;
        }

        AttackingTargetEntity = SearchTarget.TargetEntity;
        LockMove = false;

        skillToUse.GoSkill(AttackingTargetEntity);
        
        OnUseSkillEvent?.Invoke(skillToUse);

        // Unseals every sealed skill whose data lists this skill's Id as its BeforeSkill.
        foreach (var data in BossSkills)
        {
            if(!data.IsSealed || data.Data.BeforeSkill != skillToUse.Data.Id)     continue;
            data.IsSealed = false;
        }
        
        return true;
    }
    
    public event Action<BossSkillHolder> OnUseSkillEvent;
    
    /// <summary>
    /// Returns every skill holder from the current pool, awakened or not, that passes CanUseSkill.
    /// </summary>
    protected BossSkillHolder[] GetUseableSkills()
    {
        List<BossSkillHolder> usefulSkills = new List<BossSkillHolder>();

        foreach (var skill in BossSkills)
        {
            // When awakened, only awaken-only skills stay; otherwise only the others do.
            if (!(_isAwakened.Value ? skill.isAwakenOnlySkill : !skill.isAwakenOnlySkill))
                continue;

            if (!CanUseSkill(skill)) continue;

            usefulSkills.Add(skill);
        }

        return usefulSkills.ToArray();
    }
    
    public event Action<float, float, float> OnSkillLengthChanged;

    public event Action<float[]> OnSkillLengthChangedArray;
    public void SetAnimationLength(float length, float attackTime, float speedMultiplier)
    {
        OnSkillLengthChanged?.Invoke(length, attackTime, speedMultiplier);
    }
    public void SetAnimationLength(float[] times)
    {
        OnSkillLengthChangedArray?.Invoke(times);
    }

    /// <summary>
    /// Measures from CalculateCenter. When ignoreTargetRange is set, it passes whatever the
    /// distance.
    /// </summary>
    protected virtual bool CheckDistance(BossSkillHolder skillHolder, Entity target, bool ignoreTargetRange)
    {
        // 타겟과의 거리 체크 조건
        if (target == null) return true; // 타겟 안잡히면 pass
        if (Vector2.Distance(CalculateCenter.position, target.transform.position) > skillHolder.SkillRange && !ignoreTargetRange)
            return false;

        return true;
    }

    protected virtual bool CheckTargetIsNull(BossSkillHolder skillHolder, Entity target)
    {
        // 타겟이 Null인지 체크하는 조건
        if (target == null && !skillHolder.IsNotNeedTarget)
            return true;

        return false;
    }
    
    // 스킬을 사용할 수 있는지 체크해야함.
    protected virtual bool CheckSkillCondition(BossSkillHolder skillHolder, Entity target, bool ignoreTargetRange = false)
    {
        if (skillHolder.SkillRatio == 0) return false;
        if (skillHolder.PhaseCondition != 0 && skillHolder.PhaseCondition != Phase && !skillHolder.isAwakenOnlySkill)
            return false;
        if (skillHolder.IsSealed)                       return false;
        if (CheckTargetIsNull(skillHolder, target))     return false;
        if (!skillHolder.IsCoolTime)                    return false;
        if (!skillHolder.IsAttackable)                  return false;
        if (!CheckDistance(skillHolder, target, ignoreTargetRange)) return false;
        
        if(skillHolder.Data.SkillCondition == SkillCondition.None) return true;

        // A SkillConditionValue of 30 means the target must be strictly below 30% health. LowHp
        // below uses at most that fraction, and NotLowHp needs more than it.
        if (skillHolder.Data.SkillCondition == SkillCondition.TargetLowHp &&
            target is LivingEntity targetLivingEntity)
        {
            return (targetLivingEntity.Health / targetLivingEntity.Stat.MaxHealth.Value) <
                   skillHolder.Data.SkillConditionValue / 100f;
        }

        if (skillHolder.Data.SkillCondition == SkillCondition.LowHp && CurrentEntity)
        {
            return (CurrentEntity.Health / CurrentEntity.Stat.MaxHealth.Value) <=
                   skillHolder.Data.SkillConditionValue / 100f;
        }

        if (skillHolder.Data.SkillCondition == SkillCondition.NotLowHp && CurrentEntity)
        {
            return (CurrentEntity.Health / CurrentEntity.Stat.MaxHealth.Value) >
                   skillHolder.Data.SkillConditionValue / 100f;
        }

        // Passes only if no returned target is closer to CalculateCenter than SkillConditionValue.
        // With no targets returned, the minimum stays at float.MaxValue and the check passes.
        if (skillHolder.Data.SkillCondition == SkillCondition.NonTargetClose)
        {
            float targetMinRange = float.MaxValue;
            
            if(CurrentEntity == null)
                return false;
            
            // The using declaration returns the pooled target collection when the block ends.
            using var pool = CurrentEntity.GetAttackTargetsInRange(CurrentEntity.AttackTargets, skillHolder.Data.SkillConditionValue, out var targets);

            foreach (var item in targets)
            {
                var targetRange = Vector2.Distance(item.transform.position, CalculateCenter.position);

                if (targetRange < targetMinRange)
                    targetMinRange = targetRange;
            }

            return targetMinRange > skillHolder.Data.SkillConditionValue;
        }

        // UsedSkill is always rejected here.
        if (skillHolder.Data.SkillCondition == SkillCondition.UsedSkill)
        {
            return false;
        }
        
        // Any condition not handled above logs a warning and rejects the skill.
        Debug.LogWarning("SkillCondition이 없습니다.");

        return false;
    }

    #endregion

    #region Attack

    /// <summary>
    /// Damage is AttackDamage times damageMultiplier. The default zero direction stays zero after
    /// normalizing.
    /// </summary>
    public virtual AttackEventBuilder GetAttackEvent(Vector3 knockBackDir = default, float damageMultiplier = 1f)
    {
        return new AttackEventBuilder(CurrentEntity, CurrentEntity.Stat.AttackDamage.Value * damageMultiplier)
            .SetDirection(knockBackDir.normalized)
            .SetKnockBackTime(CurrentEntity.Stat.KnockBackTime.Value)
            .SetStrength(CurrentEntity.Stat.KnockBackPower.Value)
            .CalculateCritical(CurrentEntity);
    }

    /// <summary>
    /// Searches without committing a target, then rejects skills that need a target when none was
    /// found.
    /// </summary>
    protected virtual bool CanUseSkill(BossSkillHolder skillHolder)
    {
        var target = SearchTarget.Search(skillHolder.Data.SkillTargetType, false, skillHolder.TargetType, false);

        if (target == null && !skillHolder.IsNotNeedTarget) return false;

        return CheckSkillCondition(skillHolder, target);
    }

    /// <summary>
    /// Server only. Holders not yet initialized are skipped.
    /// </summary>
    protected void StopAllSkills()
    {
        if (!NetworkServer.active) return;

        foreach (var skillHolder in BossSkills)
        {
            if (skillHolder.IsInitialized)
            {
                skillHolder.StopSkill();
            }
        }
    }
    
    #endregion
    
    #region OnDie
    /// <summary>
    /// Cancels every running loop and the awaken countdown when the boss returns to the pool.
    /// </summary>
    public virtual void OnDespawned()
    {
        _lifetimeCancellationTokenSource.Cancel();
        _findTargetCancellationTokenSource.Cancel();
        _attackCancellationTokenSource?.Cancel();
        GroggyCancellationTokenSource?.Cancel();
        StopAwakenTimer();
    }
    
    /// <summary>
    /// AttackLoopStart returns early off the server, so only the server or host starts the loop
    /// here.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();
        AttackLoopStart();
    }

    /// <summary>
    /// Clears awakening before ResetBoss, then replays the ping hook for the current value so the
    /// HP slider style is applied. On the server it logs the spawn and starts the awaken countdown.
    /// </summary>
    public virtual void OnSpawned()
    {
        _isAwakened.Value = false;
        
        ResetBoss();

        OnPingTypeChanged(PingType, PingType);
        
        MonsterStateController.AddStateCondition(MonsterState.Dead);
        if (NetworkServer.active)
        {
            StatisticCollector.Collect("bossSpawn", new {bossId = CurrentEntity.Data.Id, bossScript = GetType().Name});
            if(!_isAwakened.CurrentValue)
                StartAwakenTimer();
        }
    }

    protected virtual void AttackLoopStart()
    {
        if (!NetworkServer.active) return;
        
        _attackCancellationTokenSource?.Cancel();
        _attackCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        AttackLoop(_attackCancellationTokenSource).Forget();
    }

    public void OnHit()
    {
    }

    /// <summary>
    /// On the server this logs the death with the killing player's id, or -1. It then stops skills
    /// and timers, kills every summoned entity, and marks the boss dead in the animator, movement
    /// and state controller.
    /// </summary>
    public virtual void OnDead(AttackEvent attackEvent)
    {
        if (NetworkServer.active)
        {
            int playerId = -1;
            if (attackEvent.attacker is Player player)
            {
                playerId = player.PlayerObjectController.PlayerId;
            }
            StatisticCollector.Collect("bossDeath", new {bossId = CurrentEntity.Data.Id, bossScript = GetType().Name, deathTime = Time.time, playerId = playerId});
        }
        StopAllSkills();

        CancelCancellationToken();
        StopAwakenTimer();
        OnRpcDead(attackEvent);
        
        SummonedEntities.ForEach(entity => entity.Kill());
        SummonedEntities.Clear();

        _attackCancellationTokenSource?.Cancel();

        BossAnimator.SetBool(DeadHash, true);
        BossMove.StopMove();
        MonsterStateController.AddStateCondition(MonsterState.Dead);

        _bossStatus = BossStatus.Dead;
    }

    protected virtual void UnlockBossAchievement()
    {
        
    }

    public virtual void OnClientDead(AttackEvent attackEvent)
    {
        UnlockBossAchievement();
    }

    /// <summary>
    /// Runs on clients: it ends lifetime-bound work, drops the groggy effect and fades out every
    /// child SpriteEffectFade.
    /// </summary>
    [ClientRpc]
    public virtual void OnRpcDead(AttackEvent attackEvent)
    {
        _lifetimeCancellationTokenSource.Cancel();
        ClientRemoveGroggyEffect();
        
        GetComponentsInChildren<SpriteEffectFade>().ForEach(x => x.FadeOut());
    }


    void IAnimation.Reset()
    {
    }

    public virtual void OnBossAnimationEvent()
    {
    }

    public virtual void OnBossIntroEnd()
    {
    }

    /// <summary>
    /// Disables the network transform before moving the boss to (0, -1000, 0).
    /// </summary>
    public virtual void MoveToDeadPosition()
    {
        BossMove.NetworkTransformBase.enabled = false;
        transform.position = new Vector3(0, -1000, 0);
    }
    #endregion
}
