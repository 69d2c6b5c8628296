/*
 * Runs a snake boss made of a head and a chain of separately spawned tail entities that follow the
 * head's recorded path with a sideways wave. The head alternates between chase and preset path
 * movement, picking the next pattern each time it starts moving or a preset path ends. Its maximum
 * health is built from the tails' maximum health and its current health is the sum of the tails'
 * health, while hits on the head are redirected to the last tail. Players killed by the boss are
 * queued and, after every human client answers an RPC, added as extra tails during an eat pause. A
 * spawned item switches the path chase into protect mode until the item is removed.
 */
using System;
using System.Collections.Generic;
using Attacks;
using Utils;
using Cysharp.Threading.Tasks;
using Data.Items;
using DG.Tweening;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using ZLinq;

public class SnakeBoss : BossBase
{
    /// <summary>
    /// Per-phase tuning. ApplyPhase copies it into _currentState, pushes the movement values onto
    /// BossPathChase and turns AttackSpeed into a stat modifier; CanChase and CanPreset limit what
    /// DecideNextAttackPattern may choose.
    /// </summary>
    [Serializable]
    private struct SnakeState
    {
        public float AttackSpeed;
        public float PresetMoveSpeed;
        public bool CanChase;
        public float ChaseDuration;
        public bool CanPreset;
        public float PresetDuration;
        public float ProtectPresetMoveSpeed;
        public float ProtectPresetFirstDuration;
        public float ProtectPresetDuration;

        /// <summary>
        /// Taken from PoolManager on every ApplyPhase, and the previous instance is released back
        /// before the next one is taken.
        /// </summary>
        public RunPathCollector RunPathCollectorPrefab;
    }

    #region SerializeField

    [Header("Settings")]
    [SerializeField]
    private SnakeState _phase1State;

    [SerializeField] private SnakeState _phase2State;

    [SerializeField]
    private int _initialTailCount = 3;

    [SerializeField]
    private float _detectRange = 1.2f;

    [SerializeField]
    private float _detectYRatio = 0.7f;

    [SerializeField]
    private float _biteRange = 1f;

    [SerializeField]
    private float _biteAngle = 70f;

    [SerializeField]
    private int _maxChaseAttackCount = 3;

    [SerializeField]
    private float _playerTailHealthRatio = 0.25f;

    [SerializeField]
    private float _presetMoveRatio = 0.6f;

    [SerializeField]
    private float _presetSkillRandomStartRatio = 0.7f;

    [SerializeField]
    private float _tailAddDelay = 0.2f;

    [SerializeField]
    private SnakeTailController _startTailController;

    [SerializeField]
    private float _followDistance = 1f;

    [SerializeField]
    private float _waveFrequency = 0.5f;

    [SerializeField]
    private float _waveAmplitude = 0.5f;

    [SerializeField]
    private float _waveFadeLength = 2f;

    [Header("Effects")]
    [SerializeField]
    private GameObject _particleEffectPrefab;

    [SerializeField]
    private GameObject _groggyEffectPrefab;

    [SerializeField]
    private GameObject _maceHeadBreakEffectPrefab;

    #endregion

    #region Private Variables

    private SnakeState _currentState;

    private bool _previousMoveIsChase;

    /// <summary>
    /// Set by ChangePreset and cleared by a successful UseSkill. CheckSkillCondition requires it
    /// for the movement-based skills, so each move allows at most one of them.
    /// </summary>
    private bool _isMove;
    /// <summary>
    /// Prevents a second RPC round from starting while one is still waiting for client replies.
    /// </summary>
    private bool _isWaitingPlayerMessage;
    /// <summary>
    /// -1 means the boss is on a preset move. 0 and above counts chase restarts since
    /// StartChaseAttack.
    /// </summary>
    private int _currentChaseAttackCount = -1;

    private float _presetSkillRandom;

    /// <summary>
    /// Head max health captured on the server when the entity initializes, before SetMaxHealth adds
    /// its modifier. It is the base for each tail's share.
    /// </summary>
    private float _originalMaxHealth;

    /// <summary>
    /// Count of non-player tails, recomputed by CheckTail on every tail death. IsRageAble reads it.
    /// </summary>
    private int _originalTailCount;
    private float _accumulatedDistance;

    /// <summary>
    /// Toggled on every client by RpcChangeTailUpdateState. While false, Update records no trail
    /// points and tails are handed a zero distance, so they hold still.
    /// </summary>
    private bool _updateTailPositions = true;

    /// <summary>
    /// Ordered from the head outward. The final entry is the one GetLastTail extends and the one
    /// OnAttacked damages.
    /// </summary>
    private readonly List<SnakeTailController> _tailControllers = new();
    private readonly List<int> _playerWaitList = new();
    /// <summary>
    /// Players killed by the boss that are waiting to be turned into tails. They are drained by
    /// ProcessForceKilledPlayers.
    /// </summary>
    private readonly Queue<Player> _forceKilledPlayers = new();
    /// <summary>
    /// Trail of head positions, with the oldest at index 0 and the newest at the end.
    /// GetTargetPositionForPlayer may prepend extrapolated points at index 0.
    /// </summary>
    private readonly List<Vector3> _leaderPositions = new();

    /// <summary>
    /// Grows with every head movement and shifts the sine phase, so the wave travels along the body
    /// as the head moves.
    /// </summary>
    private float _totalMovedDistance;
    private Vector3 _lastRecordedPosition;
    /// <summary>
    /// Head position at the end of the previous UpdateTailPositions, used to compute the per-frame
    /// movement handed to the tails.
    /// </summary>
    private Vector2 _lastPosition;

    private BossPathChase _bossPathChase;
    private MonsterArcAttack _monsterArcAttack;
    private PlayerSnakeChain _playerSnakeChain;
    private FistCenterDeadMove _fistCenterDeadMove;
    private SnakeEdgeUI _snakeEdgeUI;

    /// <summary>
    /// Cleared at the start of each UpdateTailPositions. Every GetTargetPositionForPlayer call
    /// appends its distance and targets the running sum, so successive calls in one frame land
    /// progressively further down the trail.
    /// </summary>
    public List<float> Distances = new();
    private static readonly int AttackSpeedHash = Animator.StringToHash("AttackSpeed");

    private RunPathCollector _currentRunPathCollector;
    private const string TailID = "Entity_SnakeBossTail_199";

    #endregion

    #region Boss State

    public bool CanCurse = true;

    [SerializeField]
    private List<SpriteRenderer> _naedanRenderers = new();

    [SerializeField]
    private List<SpriteRenderer> _noNaedanRenderers = new();

    /// <summary>
    /// While this is set, Update skips tail contact detection and GetTarget returns the item
    /// instead of a player.
    /// </summary>
    private Item _naedanItem;

    private BossMadController _bossMadController;
    public override bool IsRageAble => _originalTailCount <= 2;

    #endregion
    
    /// <summary>
    /// Found by Data.Id among BossSkills. If no match exists, CheckPlayerIsDetected and
    /// DetectAttackToPlayer do nothing.
    /// </summary>
    private BossSkillHolder _detectSkillHolder;

    #region Properties

    public BossPathChase BossPathChase => _bossPathChase;
    public Item NaedanItem => _naedanItem;
    public float FollowDistance => _followDistance;

    #endregion

    #region Unity LifeCycle

    /// <summary>
    /// Caches components and wires chain, damage, death and attack-speed events. The attack-speed
    /// listener is only attached if the server is already active when Awake runs.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        _detectSkillHolder = BossSkills.FirstOrDefault(skill => skill.Data.Id == "BossSkill_SnakeThorn_245");
        _bossPathChase = GetComponent<BossPathChase>();
        _bossPathChase.OnPresetPathEnd += HandlePresetPathEnd;
        _monsterArcAttack = GetComponent<MonsterArcAttack>();
        _playerSnakeChain = GetComponent<PlayerSnakeChain>();
        _snakeEdgeUI = GetComponentInChildren<SnakeEdgeUI>();
        _bossMadController = GetComponent<BossMadController>();

        _playerSnakeChain.OnChainConnectEvent += SetLeader;
        _playerSnakeChain.OnClearChainEvent += ClearLeader;
        
        CurrentEntity.OnTakeDamageByItemEvent += OnTakeDamageByItem;
        // Registers TakeDamageProcessor so that damage aimed at the head is routed through
        // OnAttacked to the last tail.
        CurrentEntity.TakeDamagePreProcessor.AddPreProcessor(TakeDamageProcessor, true);
        CurrentEntity.OnLivingEntityDead += OnLivingEntityDead;
        if(NetworkServer.active)
            CurrentEntity.Stat.AttackSpeed.OnValueChanged += OnAttackSpeedChanged;

        // On server death, starts the dead move if one is set and turns the watch away from the
        // world bound center.
        CurrentEntity.OnServerDeadEvent += (attackEvent =>
        {
            _fistCenterDeadMove?.StartDeadMove();
            BossWatch.SetWatchDir(transform.position - (Vector3)WorldBound.Center, 0f, Ease.Linear);
        });
    }

    /// <summary>
    /// Detaches the per-player death handler added in OnSpawned, so later player deaths are no
    /// longer queued for this boss.
    /// </summary>
    private void OnLivingEntityDead(LivingEntity entity)
    {
        PlayerManager.Players.ForEach(player =>
        {
            player.Player.OnServerDeadEvent -= OnPlayerDead;
        });
    }

    /// <summary>
    /// Runs on every instance. The trail is recorded before tails are moved so that they use this
    /// frame's newest point. Detection itself returns early on clients.
    /// </summary>
    void Update()
    {
        if (_tailControllers.Count == 0)
            return;

        if (_updateTailPositions)
            RecordLeaderPosition();

        UpdateTailPositions();

        // Contact attacks are suspended during Groggy and while the item exists.
        if (!MonsterStateController.HasState(MonsterState.Groggy))
        {
            if (_naedanItem == null)
                CheckPlayerIsDetected();
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // HandleLivingEntityInitialized returns immediately unless the server is active, so only
        // the host side spawns tails from here.
        CurrentEntity.OnLivingEntityInitialized += HandleLivingEntityInitialized;
    }

    /// <summary>
    /// Subscribes to the death event of each player in PlayerManager.Players at spawn time, and
    /// resets the non-player tail count to the initial value.
    /// </summary>
    public override void OnSpawned()
    {
        base.OnSpawned();
        PlayerManager.Players.ForEach(player =>
        {
            player.Player.OnServerDeadEvent += OnPlayerDead;
        });
        
        _originalTailCount = _initialTailCount;
    }

    public override void OnDespawned()
    {
        base.OnDespawned();
        PlayerManager.Players.ForEach(player =>
        {
            player.Player.OnServerDeadEvent -= OnPlayerDead;
        });
    }
    #endregion

    /// <summary>
    /// Re-fetches BossPathChase if needed and clears the trail, kill queue and chain. ApplyPhase
    /// runs after base.ResetBoss so it reads CurrentPhase as the base reset leaves it.
    /// </summary>
    protected override void ResetBoss()
    {
        if (_bossPathChase == null)
        {
            _bossPathChase = GetComponent<BossPathChase>();
        }

        if (_bossPathChase == null)
        {
            return;
        }

        _updateTailPositions = true;

        _forceKilledPlayers.Clear();
        _leaderPositions.Clear();

        _previousMoveIsChase = false;
        _isMove = false;
        _totalMovedDistance = 0f;

        _playerSnakeChain?.Clear();

        base.ResetBoss();
        ApplyPhase();
    }

    #region DetectAttack

    /// <summary>
    /// Server only. Each grounded tail is tested against each available, non-invincible player
    /// using an ellipse. A player near several tails is attacked once per such tail, with the
    /// result depending on the skill holder's AttackTarget.
    /// </summary>
    private void CheckPlayerIsDetected()
    {
        if(!NetworkServer.active)
            return;
        
        if (CurrentEntity == null || CurrentEntity.IsDead)
            return;
        
        if (_detectSkillHolder == null)
            return;
        
        var players = PlayerManager.GetAvailablePlayers();
        foreach (var tail in _tailControllers)
        {
            if (tail.IsGrounded)
            {
                foreach (var player in players)
                {
                    if(player.IsInvincible)
                        continue;
                    
                    var toPlayerVector = tail.CurrentEntity.CenterPos - player.CenterPos;
                    toPlayerVector.y /= _detectYRatio;
                    if (toPlayerVector.magnitude <= _detectRange)
                    {
                        DetectAttackToPlayer(player, tail);
                        tail.DetectBodyAnimation();
                    }
                }
            }
        }
    }

    /// <summary>
    /// If a snake chain is active, the whole chain is knocked back from sourcePosition over RPC.
    /// Otherwise a zero-damage knockback event is built for the single player, with distance as its
    /// strength.
    /// </summary>
    public void TryChainKnockBack(Vector3 sourcePosition, Player player, Vector2 direction, float distance = 2f, float duration = 0.2f)
    {
        if (_playerSnakeChain != null && _playerSnakeChain.IsChainActive)
        {
            _playerSnakeChain.RpcKnockBack(sourcePosition, distance, duration);
            return;
        }

        AttackEventBuilder knockBackEvent = new AttackEventBuilder()
            .SetAttacker(CurrentEntity)
            .SetTarget(player)
            .SetDamage(0)
            .SetStrength(distance)
            .SetDirection(direction)
            .SetKnockBackTime(duration);
        
        player.Move.KnockBack(knockBackEvent.Build());
    }
    
    /// <summary>
    /// Knockback points from the tail toward the head center and is applied only when the skill
    /// holder reports a successful attack.
    /// </summary>
    private void DetectAttackToPlayer(Player player, SnakeTailController tail)
    {
        if (_detectSkillHolder != null && _detectSkillHolder.AttackTarget(player, tail.transform.position))
        {
            var direction = (CurrentEntity.CenterPos - (Vector2)tail.transform.position).normalized;
            TryChainKnockBack(tail.transform.position, player, direction);
        }
    }
    
    /// <summary>
    /// Draws the detection ellipse around the head center using the same range and vertical ratio
    /// as the tail checks.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.cyan;
        GizmosExtensions.DrawWireArc2(CurrentEntity.CenterPos, Vector2.right, 360, _detectRange, 20, _detectYRatio);
    }

    #endregion

    #region Tail Control

    /// <summary>
    /// The max health is read here, before SetMaxHealth adds its modifier, so each tail's share
    /// comes from the unmodified value.
    /// </summary>
    private void HandleLivingEntityInitialized()
    {
        if (!NetworkServer.active)
            return;

        _originalMaxHealth = CurrentEntity.Stat.MaxHealth.Value;
        BossAnimator.SetFloat(AttackSpeedHash, CurrentEntity.Stat.AttackSpeed.Value);

        WaitForBind().Forget();
    }

    /// <summary>
    /// When the boss is paused, waits until the transform has a parent. Then it spawns
    /// _initialTailCount tails one after another, each placed behind the previous one through
    /// GetLastTail.
    /// </summary>
    private async UniTask WaitForBind()
    {
        if (PauseBoss)
            await UniTask.WaitUntil(() => transform.parent != null);

        for (int i = 0; i < _initialTailCount; i++)
        {
            AddTail();
        }
    }

    #endregion
    
    #region Phase handling
    
    public override void SetPhase(int phase)
    {
        base.SetPhase(phase);

        ApplyPhase();
    }
    
    /// <summary>
    /// Releases the old run path collector, then picks the phase 1 state for phase 1 and the phase
    /// 2 state for any other phase. It pushes the movement values and a newly pooled collector onto
    /// BossPathChase. The attack-speed modifier is deferred until the next entity initialization.
    /// </summary>
    private void ApplyPhase()
    {
        if (BossPathChase == null)
            return;
        
        if(_currentRunPathCollector != null)
            PoolManager.Release(_currentRunPathCollector);
        
        _currentState = CurrentPhase == 1 ? _phase1State : _phase2State;
        CurrentEntity.OnLivingEntityInitialized += OnLivingEntityInitialized;

        // Unsubscribes itself so it runs once per ApplyPhase. It removes the earlier modifier from
        // this source, leaving a single attack-speed modifier.
        void OnLivingEntityInitialized()
        {
            CurrentEntity.OnLivingEntityInitialized -= OnLivingEntityInitialized;
            CurrentEntity.Stat.AttackSpeed.RemoveStatModifierFromSource(this);
            CurrentEntity.Stat.AttackSpeed.AddStatModifier(
                new StatModifierFix(this, _currentState.AttackSpeed, StatOrderType.Burden));
        }
        
        BossPathChase.ChaseDuration = _currentState.ChaseDuration;
        BossPathChase.PresetMoveSpeed = _currentState.PresetMoveSpeed;
        BossPathChase.ProtectPresetMoveSpeed = _currentState.ProtectPresetMoveSpeed;
        BossPathChase.PresetDuration = _currentState.PresetDuration;

        _currentRunPathCollector = PoolManager.Get(_currentState.RunPathCollectorPrefab);
        BossPathChase.RunPathCollector = _currentRunPathCollector;
    }

    #endregion
    #region Groggy

    /// <summary>
    /// Snapshot of non-player tail count taken when Groggy starts. CanDamage compares the current
    /// count against it.
    /// </summary>
    private int groggyTailCount;
    /// <summary>
    /// Freezes tail following on clients and forwards Groggy to each tail before the base handling.
    /// </summary>
    protected override void OnGroggy()
    {
        groggyTailCount = GetTailCountForGroggy();
        RpcChangeTailUpdateState(false);
        _tailControllers.ForEach(tail => tail.OnGroggy());
        base.OnGroggy();
    }

    /// <summary>
    /// Empty override, so nothing runs for this boss at this step.
    /// </summary>
    protected override void InitGroggyDamageLimit()
    {
        
    }

    protected override void GroggyHpFloorReset()
    {
        
    }

    /// <summary>
    /// Non-player tails are those with PlayerIndex -1.
    /// </summary>
    private int GetTailCountForGroggy()
    {
        return _tailControllers.Count(t => t.PlayerIndex == -1);
    }

    protected override void OnGroggyEnd()
    {
        RpcChangeTailUpdateState(true);
        _tailControllers.ForEach(tail => tail.OnGroggyEnd());
        base.OnGroggyEnd();
    }
    
    #endregion

    #region SkillUse
    /// <summary>
    /// Charge, jump smash and chase-to-target are allowed only while _isMove is set. Charge is also
    /// refused during a preset move.
    /// </summary>
    protected override bool CheckSkillCondition(BossSkillHolder skillHolder, Entity target, bool ignoreTargetRange = false)
    {
        if (skillHolder is BossSkill_SnakeCharge || skillHolder is BossSkill_SnakeJumpSmash || skillHolder is SnakeChaseToTarget)
        {
            if (!_isMove)
                return false;
        }
        
        if(skillHolder is BossSkill_SnakeCharge && _bossPathChase != null && _bossPathChase.IsPresetMove)
            return false;
        
        return base.CheckSkillCondition(skillHolder, target, ignoreTargetRange);
    }
    
    /// <summary>
    /// A successful skill clears _isMove, so no further movement skill is allowed until the next
    /// ChangePreset.
    /// </summary>
    protected override bool UseSkill()
    {
        var result = base.UseSkill();
        if(result)
            _isMove = false;
        
        return result;
    }

    /// <summary>
    /// True once preset progress reaches the rolled threshold. If _bossPathChase is null, the
    /// lifted comparison with null yields false.
    /// </summary>
    public bool CanUseSkill()
    {
        return _bossPathChase?.PresetProgress >= _presetSkillRandom;
    }
    
    #endregion

    #region Boss Attack

    /// <summary>
    /// Server only. Bites in the chase direction and spawns the effect half a unit ahead of the
    /// head center.
    /// </summary>
    public override void OnBossAnimationEvent()
    {
        if(!NetworkServer.active)
            return;
        
        if (_bossPathChase == null)
            return;

        var dir = _bossPathChase.Direction;
        var centerPos = CurrentEntity.CenterPos + dir * 0.5f;
        
        _monsterArcAttack?.RpcMonsterAttack(dir, _biteRange, _biteAngle);
        RpcCreateEffect(centerPos, dir);

        RpcPlaySound();
    }

    [ClientRpc]
    private void RpcPlaySound()
    {
        // The integer Random.Range excludes its upper bound, so rand is 0 to 3 and each bite sound
        // is equally likely.
        int rand = UnityEngine.Random.Range(0, 4);
        SoundEnum sfx = rand switch
        {
            0 => SoundEnum.SnakeBoss_Bite,
            1 => SoundEnum.SnakeBoss_Bite2,
            2 => SoundEnum.SnakeBoss_Bite3,
            3 => SoundEnum.SnakeBoss_Bite4,
            _ => SoundEnum.SnakeBoss_Bite
        };
        
        SoundManager.Instance.PlaySound(new SoundData()
            { SoundEnum = sfx, Position = transform.position, Volume = 1, MinDistance = 3, MaxDistance = 30f });
    }

    private void OnAttackSpeedChanged(float oldValue, float newValue)
    {
        if(NetworkServer.active)
            BossAnimator.SetFloat(AttackSpeedHash, newValue);
    }
    
    #endregion

    #region movePattern

    protected override void WhenMove()
    {
        base.WhenMove();
        ChangePreset();
    }

    private void HandlePresetPathEnd()
    {
        ChangePreset();
    }

    /// <summary>
    /// Rolls the skill threshold in [start, 1) and caps it at 0.9. With a start of 0.7, a roll of
    /// 0.5 gives 0.85 and a roll of 0.8 gives 0.94, which becomes 0.9. While chasing, it counts and
    /// restarts the chase. At the cap, or when the count is -1, it picks a new pattern, which may
    /// override that restart.
    /// </summary>
    private void ChangePreset()
    {
        _presetSkillRandom =
            UnityEngine.Random.value * (1 - _presetSkillRandomStartRatio) + _presetSkillRandomStartRatio;
        _presetSkillRandom =
            Mathf.Min(_presetSkillRandom, 0.9f); // 1일경우 튜토리얼 보스 프리셋 이펙트에서 사용불능 오류발생해서 임시처치

        if (IsCurrentlyChasing())
        {
            // Example with a maximum of 3: StartChaseAttack sets 0, the next three calls give 1, 2
            // and 3, and at 3 ShouldChangeAttackPattern lets DecideNextAttackPattern choose again.
            _currentChaseAttackCount++;
            _bossPathChase?.StartChase();
        }

        if (ShouldChangeAttackPattern())
            DecideNextAttackPattern();
        
        _isMove = true;
    }

    private bool IsCurrentlyChasing() => _currentChaseAttackCount >= 0;

    private bool ShouldChangeAttackPattern() =>
        _currentChaseAttackCount >= _maxChaseAttackCount || _currentChaseAttackCount == -1;

    /// <summary>
    /// After a chase, or when chasing is disabled, a preset move is used if allowed and a chase
    /// otherwise. If both are allowed after a preset move, _presetMoveRatio decides.
    /// </summary>
    private void DecideNextAttackPattern()
    {
        if (_previousMoveIsChase || !_currentState.CanChase)
        {
            if(_currentState.CanPreset)
                SetPresetMove(); // 끝나고 체이스인 경우 프리셋 무브
            else
                StartChaseAttack();
        }
        else if (_currentState.CanPreset)
        // 60% 확률로 프리셋 무브
        {
            if (UnityEngine.Random.value < _presetMoveRatio)
                SetPresetMove();
            else
                StartChaseAttack();
        }
        else
        {
            StartChaseAttack();
        }
    }

    private void StartChaseAttack()
    {
        _bossPathChase?.StartChase();
        _previousMoveIsChase = true;
        _currentChaseAttackCount = 0;
    }

    private void SetPresetMove()
    {
        _bossPathChase?.SetPresetMove();
        _previousMoveIsChase = false;
        _currentChaseAttackCount = -1;
    }
    
    #endregion

    #region DealWithTail

    /// <summary>
    /// Spawns a tail at the trail point lying FollowDistance beyond the current last tail and
    /// registers its collider and sprites with the head. Its face is set from the player index, or
    /// -1 for none. Health is assigned only once the tail's entity initializes.
    /// </summary>
    public void AddTail(Player player = null)
    {
        var lastTail = GetLastTail();
        // For the first tail, GetLastTail returns _startTailController, so its distance is the
        // anchor's distance plus FollowDistance.
        var targetPosition = GetTargetPositionForPlayer(lastTail.GetCurrentDistance() + FollowDistance);
        var entity = WaveManager.SpawnMonster(TailID, targetPosition, SummonType.Monster, PingType.Boss) as LivingEntity;
        
        if(entity == null)
            return;
        
        var tailController = entity.GetComponent<SnakeTailController>();
        tailController.SetInfo(this);

        if (tailController == null)
        {
            Debug.LogError("SnakeTailController 컴포넌트가 없습니다.");
            return;
        }

        _tailControllers.Add(tailController);

        RpcPlayPopSoundEffect(tailController.transform.position);
        tailController.Collider2D.gameObject.SetActive(true);
        CurrentEntity.AddAdditiveCollider(tailController.Collider2D);
        _bossMadController.AddTargetSpriteRenderer(tailController.SpriteRenderers);


    // Runs once per tail and unsubscribes itself. It links the tail to its predecessor and gives
    // it a health share of _originalMaxHealth / _initialTailCount, reduced by
    // _playerTailHealthRatio for player tails, before head health is recomputed.
    void OnLivingEntityInitialized()
        {
            tailController.SetInfo(lastTail);
            tailController.CurrentEntity.OnLivingEntityInitialized -= OnLivingEntityInitialized;
            float tailHealth = _originalMaxHealth / _initialTailCount;

            if (player != null)
            {
                // A player tail takes over the item on the player's tombstone and keeps a
                // reference to that tombstone.
                if (player.Tombstone != null && player.Tombstone.TombStoneItem != null)
                {
                    tailController.ItemHolder.PickUpItem(player.Tombstone.TombStoneItem);
                    tailController.Tombstone = player.Tombstone;
                }

                tailHealth *= _playerTailHealthRatio;
            }

            entity.Stat.MaxHealth.AddStatModifier(new StatModifierFix(this, tailHealth, StatOrderType.Burden));
            entity.Health = tailHealth;
            MakeRealTailInvincible();
        }

        if (player == null)
        {
            tailController.FaceControl.RpcSetFace(-1);
            tailController.PlayerIndex = -1;
        }
        else
        {
            // FindIndex returns -1 for a player not in PlayerManager.Players, so such a tail is
            // counted like a non-player tail by CheckTail and GetTailCountForGroggy.
            var index = PlayerManager.Players.FindIndex(p => p.Player == player);
            tailController.FaceControl.RpcSetFace(index);
            tailController.PlayerIndex = index;
        }

        tailController.CurrentEntity.OnLivingEntityInitialized += OnLivingEntityInitialized;

        // Every tail health change on this instance re-sums the head's current health.
        tailController.CurrentEntity.OnClientHealthChanged += OnServerDamageTaken;
        tailController.CurrentEntity.OnLivingEntityDeadGoodbye += HandleTailDead;
    }

    /// <summary>
    /// If the player has no tombstone yet, waits for the tombstone event and then adds the tail
    /// once, through a self-removing handler.
    /// </summary>
    public void AddPlayerTail(Player player)
    {
        // 플레이어 무덤이 있는 지 확인. 없으면 무덤이 생길때 뱀꼬리붙이기
        if (player.Tombstone == null)
        {
            player.OnTombstoneInitialized += OnTombstoneInitialized;
        }
        else
        {
            AddTail(player);
        }

        void OnTombstoneInitialized(Tombstone tombstone)
        {
            player.OnTombstoneInitialized -= OnTombstoneInitialized;
            AddTail(player);
        }
    }

    /// <summary>
    /// Unhooks the dead tail and relinks any tail that followed it to the dead tail's own
    /// predecessor, so the chain closes the gap. It then detaches and removes the tail and recounts
    /// non-player tails. When none remain, it kills the head, then recomputes health and body
    /// faces.
    /// </summary>
    private void HandleTailDead(LivingEntity entity, AttackEvent attackEvent)
    {
        if (entity == null)
        {
            return;
        }
        entity.OnLivingEntityDeadGoodbye -= HandleTailDead;
        var tailController = _tailControllers.Find(t => t == entity.GetComponent<SnakeTailController>());
        if (tailController != null)
        {
            tailController.CurrentEntity.OnClientHealthChanged -= OnServerDamageTaken;
            RpcPlayPuffSoundEffect(tailController.transform.position);
            foreach (var tail in _tailControllers)
            {
                if (tail.BeforeTail == tailController)
                    tail.BeforeTail = tailController.BeforeTail;
            }
            tailController.transform.SetParent(null);
            _tailControllers.Remove(tailController);
        }

        CheckTail();


        if (_tailControllers.Count == 0)
        {
            // Death direction points from the dead tail toward the head.
            AttackEvent deathEvent = new AttackEvent(attackEvent)
            {
                direction = ((Vector2)(transform.position - (entity.transform.position)))
            };
            CurrentEntity.DeathProcessing(deathEvent);
        }
        MakeRealTailInvincible();
    }

    private void CheckTail()
    {
        _originalTailCount = _tailControllers.Count(t => t.PlayerIndex == -1);
    }

    private SnakeTailController GetLastTail()
    {
        return _tailControllers.Count switch
        {
            0 => _startTailController,
            _ => _tailControllers[^1]
        };
    }

    /// <summary>
    /// Recomputes max and current head health. Every tail except the final one is switched to a
    /// body with RpcSetBody(true), and the final one with false.
    /// </summary>
    private void MakeRealTailInvincible()
    {
        SetMaxHealth();
        CheckHealth();
        
        // 플레이어 꼬리의 체력은 한정된 대미지만 입을 수 있도록
        // 마지막 꼬리도 원본 꼬리로 다시 설정
        for (var i = 0; i < _tailControllers.Count - 1; i++)
        {
            _tailControllers[i].FaceControl.RpcSetBody(true);
        }

        if(_tailControllers.Count > 0)
            _tailControllers[^1].FaceControl.RpcSetBody(false);
    }

    /// <summary>
    /// Head max equals the sum of live tail maxima plus one share per missing initial tail. With a
    /// 1200 base and 3 tails, losing one gives 800 + 400 = 1200. With more tails than
    /// _initialTailCount the missing term is negative, and one share per extra tail is subtracted.
    /// </summary>
    private void SetMaxHealth()
    {
        CurrentEntity.Stat.MaxHealth.RemoveStatModifierFromSource(this);

        // 꼬리 변동에 따른 현재 보스의 체력을 조정
        // 머리의 체력 = 일정 체력 + 꼬리 체력
        float health = 0f;
        foreach (var tail in _tailControllers)
        {
            if (tail == null)
                continue;
            if (tail.CurrentEntity == null)
                continue;
            health += tail.CurrentEntity.Stat.MaxHealth.Value;
        }

        int missingTail = _initialTailCount - _tailControllers.Count;
        health += missingTail * (_originalMaxHealth / _initialTailCount);

        CurrentEntity.Stat.MaxHealth.AddStatModifier(new StatModifierFix(this, health, StatOrderType.Burden));
    }

    /// <summary>
    /// Current head health is the sum of live tail health only. Missing tails add nothing, so after
    /// losses it stays below the max kept by SetMaxHealth.
    /// </summary>
    private void CheckHealth()
    {
        // 로컬 체력 측정
        float health = 0f;
        foreach (var tail in _tailControllers)
        {
            if (tail == null)
                continue;
            if (tail.CurrentEntity == null)
                continue;
            health += tail.CurrentEntity.Health;
        }

        CurrentEntity.SetHealthWithoutNotify(health);
    }

    private void OnServerDamageTaken(float health)
    {
        CheckHealth();
    }

    /// <summary>
    /// Adds the tail only if it is not already listed, so repeated calls do not duplicate it.
    /// </summary>
    public void CheckAndAdd(SnakeTailController tail)
    {
        if (!_tailControllers.Contains(tail))
        {
            _tailControllers.Add(tail);
        }
    }

    #endregion

    #region ChainMove

    /// <summary>
    /// Appends a trail point each time the head has moved half of _followDistance since the last
    /// point. The buffer is capped at (_initialTailCount + 10) * 2 points, which is 26 for 3 tails,
    /// and drops the oldest point when full.
    /// </summary>
    private void RecordLeaderPosition()
    {
        var currentPosition = transform.position;
        var distanceMoved = Vector3.Distance(_lastRecordedPosition, currentPosition);

        _accumulatedDistance += distanceMoved;
        _totalMovedDistance += distanceMoved;
        _lastRecordedPosition = currentPosition;

        // 일정 거리 이상 이동했을 때만 리스트에 추가하여 성능 최적화
        if (_accumulatedDistance >= _followDistance * 0.5f) // 더 세밀한 추적을 위해 0.5배로 변경
        {
            _leaderPositions.Add(currentPosition);
            _accumulatedDistance = 0f;

            // 꼬리가 많이 길어질 것을 대비해 리스트 크기 제한 증가
            int maxPositions = (_initialTailCount + 10) * 2;
            if (_leaderPositions.Count > maxPositions)
            {
                _leaderPositions.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Passes this frame's head movement through the tails in list order, each returning the value
    /// given to the next. The movement is zero while updates are frozen.
    /// </summary>
    private void UpdateTailPositions()
    {
        Distances.Clear();

        var distance = Vector2.Distance(_lastPosition, transform.position);
        if (!_updateTailPositions)
            distance = 0;

        // 모든 꼬리가 머리를 따라가도록 수정
        foreach (var tail in _tailControllers)
        {
            distance = tail.UpdateTailPosition(distance);
        }

        _lastPosition = transform.position;
    }

    /// <summary>
    /// Finds the point the summed Distances lie behind the head along the trail, takes the path
    /// direction there, and adds a perpendicular sine offset. With an empty trail it seeds one
    /// point to the right of the head. Beyond the oldest point it extrapolates and prepends a new
    /// point.
    /// </summary>
    public Vector3 GetTargetPositionForPlayer(float distance)
    {
        Distances.Add(distance);

        Vector3 currentHeadPosition = transform.position;

        // 리더 위치가 없으면 기본 오프셋 사용
        if (_leaderPositions.Count == 0)
        {
            Vector3 defaultOffset = currentHeadPosition + Vector3.right * distance;
            _leaderPositions.Insert(0, defaultOffset);
            Debug.DrawLine(currentHeadPosition, defaultOffset, Color.red, 1f);
            return defaultOffset;
        }

        float totalTargetDistance = 0f;
        for (int i = 0; i < Distances.Count; i++)
        {
            totalTargetDistance += Distances[i];
        }

        float targetDistanceFromGroundLeader = totalTargetDistance;

        Vector3 bodyGroundLeaderPosition =
            _leaderPositions.Count > 0 ? _leaderPositions[^1] : currentHeadPosition;
        float distanceToGroundLeader = Vector3.Distance(currentHeadPosition, bodyGroundLeaderPosition);

        Vector3 targetPosition = currentHeadPosition;
        Vector3 direction = Vector3.zero;

        // A zero or negative total returns the head position itself, with no wave offset.
        if (targetDistanceFromGroundLeader <= 0)
        {
            return currentHeadPosition;
        }

        // Target lies between the head and the newest point. If the head is 2 units from that
        // point and the target is 1, then t is 0.5 and the position is their midpoint.
        if (distanceToGroundLeader >= targetDistanceFromGroundLeader)
        {
            // 목표 지점이 머리와 그라운드 리더 사이에 있는 경우 (본체가 짧은 거리만큼 머리를 따라가는 상황)
            float t = targetDistanceFromGroundLeader / distanceToGroundLeader;
            targetPosition = Vector3.Lerp(currentHeadPosition, bodyGroundLeaderPosition, t);
            Vector3 bodyGroundLeaderDirection = (bodyGroundLeaderPosition - currentHeadPosition).normalized;
            Vector3 bodyGroundAfterLeaderDirection = bodyGroundLeaderDirection;
            if (_leaderPositions.Count > 1)
                bodyGroundAfterLeaderDirection = (_leaderPositions[^2] - currentHeadPosition).normalized;
            direction = Vector3.Slerp(bodyGroundLeaderDirection, bodyGroundAfterLeaderDirection, t);
        }
        else
        {
            // 목표 지점이 _leaderPositions 상의 위치에 있는 경우
            float walkedDistance = distanceToGroundLeader;
            bool pointFound = false;

            // Walks the trail from newest to oldest, adding segment lengths until the running
            // total reaches the target.
            for (int i = _leaderPositions.Count - 1; i > 0; i--)
            {
                float segmentDistance = Vector3.Distance(_leaderPositions[i], _leaderPositions[i - 1]);

                if (walkedDistance + segmentDistance >= targetDistanceFromGroundLeader)
                {
                    // Example: walked 1.5, segment 1, target 2 gives t = 0.5, the middle of this
                    // segment.
                    var t = (targetDistanceFromGroundLeader - walkedDistance) / segmentDistance;
                    targetPosition = Vector3.Lerp(_leaderPositions[i], _leaderPositions[i - 1], t);

                    Vector3 nextPosition = i == _leaderPositions.Count - 1 ? currentHeadPosition : _leaderPositions[i + 1];
                    Vector3 left = _leaderPositions[i];
                    Vector3 right = _leaderPositions[i - 1];
                    // At the oldest segment there is no earlier point, so one is mirrored past it
                    // to give a direction.
                    var beforePosition = i - 1 > 0 ? _leaderPositions[i - 2] : right + (right - left);
                    Vector3 segmentDirection = (right - nextPosition).normalized;
                    Vector3 nextDirection = (beforePosition - left).normalized;


                    direction = Vector3.Slerp(segmentDirection, nextDirection, t);
                    pointFound = true;
                    break;
                }

                walkedDistance += segmentDistance;
            }

            // 리더 위치들을 모두 거쳤음에도 목표 지점을 찾지 못한 경우
            if (!pointFound)
            {
                // The remaining length is laid along the direction of the oldest segment, or from
                // the head to the only point.
                float remainingDistance = targetDistanceFromGroundLeader - walkedDistance;

                Vector3 lastDirection = _leaderPositions.Count > 1
                    ? (_leaderPositions[0] - _leaderPositions[1]).normalized
                    : (_leaderPositions[0] - currentHeadPosition).normalized;

                // 최초 리더 위치의 방향으 유지
                Vector3 newLeaderPosition = _leaderPositions[0] + lastDirection * remainingDistance;

                // The new point becomes the oldest one and is trimmed later by the cap in
                // RecordLeaderPosition.
                _leaderPositions.Insert(0, newLeaderPosition);
                Debug.DrawLine(_leaderPositions[0], newLeaderPosition, Color.blue, 1f);

                targetPosition = newLeaderPosition;
                direction = lastDirection;
            }
        }

        // 수직 방향 계산
        Vector3 perpendicular = new Vector3(-direction.y, direction.x, 0).normalized;

        // 사인파 기반 전역 오프셋. 꼬리의 총 이동 거리를 사용하여 계산하므로, 모든 꼬리가 동일한 위치에서 시작해도 시간차를 두고 웨이브가 형성됨
        float sineOffset = Mathf.Sin((targetDistanceFromGroundLeader - _totalMovedDistance) * _waveFrequency);

        // 페이드 팩터. 꼬리 인덱스에 따라 웨이브가 서서히 커지도록 계산
        float fadeFactor = 1f;
        if (_waveFadeLength > 0f)
        {
            // Example: with a fade length of 2, a point 1 unit behind the head gets half the
            // amplitude, and points 2 or more units behind get the full amplitude.
            fadeFactor = Mathf.Clamp01(targetDistanceFromGroundLeader / _waveFadeLength);
        }

        // 최종 오프셋
        Vector3 offset = perpendicular * sineOffset * _waveAmplitude * fadeFactor;

        return targetPosition + offset;
    }

    #endregion

    #region ProtectControll

    /// <summary>
    /// Cancels the running attack, stops skills unless awakened, and halts movement unless in
    /// Groggy.
    /// </summary>
    protected void OnEatPlayer()
    {
        AttackCancellationTokenSource?.Cancel();
        if (!IsAwakened)
        {
            StopAllSkills();
        }

        if (!MonsterStateController.HasState(MonsterState.Groggy))
        {
            WhenNotMove();
        }
    }

    protected virtual void OnEatPlayerEnd()
    {
        AttackLoopStart();
        if (!MonsterStateController.HasState(MonsterState.Groggy))
        {
            WhenMove();
        }
    }

    /// <summary>
    /// Runs the eat pause between OnEatPlayer and OnEatPlayerEnd, which restarts the attack loop
    /// and, outside Groggy, movement.
    /// </summary>
    public async UniTask OnEatPlayerAsync()
    {
        OnEatPlayer();

        await OnEatPlayerPause();

        OnEatPlayerEnd();
    }

    /// <summary>
    /// Freezes tail following on clients, plays a Bong on each tail with half the add delay between
    /// them, adds all queued player tails, then resumes following.
    /// </summary>
    [Server]
    public async UniTask OnEatPlayerPause()
    {
        RpcChangeTailUpdateState(false);
        RpcPlayEatSoundEffect();
        for (var i = 0; i < _tailControllers.Count; i++)
        {
            var tailController = _tailControllers[i];
            tailController.Bong();
            RpcPlayBongSoundEffect(tailController.transform.position);
            await UniTask.WaitForSeconds(_tailAddDelay * 0.5f, cancellationToken: this.LifetimeCancellationToken);
        }

        await ProcessForceKilledPlayers();
        RpcChangeTailUpdateState(true);
    }

    /// <summary>
    /// Players queued during a wait are also handled because the count is checked again on each
    /// loop. Null entries are skipped without delay.
    /// </summary>
    private async UniTask ProcessForceKilledPlayers()
    {
        while (_forceKilledPlayers.Count > 0)
        {
            var player = _forceKilledPlayers.Dequeue();
            if (player == null)
                continue;

            AddPlayerTail(player);
            await UniTask.WaitForSeconds(_tailAddDelay, false, PlayerLoopTiming.Update, LifetimeCancellationToken);
        }

        _forceKilledPlayers.Clear();
    }

    /// <summary>
    /// A player already in the queue is ignored, so a duplicate kill report adds no second tail.
    /// </summary>
    public void OnKillPlayer(Player player)
    {
        if (_forceKilledPlayers.Contains(player))
            return;

        _forceKilledPlayers.Enqueue(player);
        WaitAllPlayerMessage();
    }
    
    /// <summary>
    /// Only deaths whose attacker is this head queue the player.
    /// </summary>
    private void OnPlayerDead(AttackEvent attackEvent)
    {
        if (attackEvent.attacker == CurrentEntity)
        {
            var player = attackEvent.target as Player;
            if (player != null)
            {
                OnKillPlayer(player);
            }
        }
    }
    
    #region inventory toggle on/off

    // 모든 플레이어에서 인벤토리를 잠궜는지 체크.
    private void WaitAllPlayerMessage()
    {
        // Collects the ids of non-AI players and asks every client to reply. The eat sequence
        // starts when all of them have answered.
        if (_isWaitingPlayerMessage)
            return;

        _isWaitingPlayerMessage = true;
        _playerWaitList.Clear();
        foreach (var player in PlayerManager.Players)
        {
            if (player.Player.IsAI)
                continue;
            _playerWaitList.Add(player.PlayerId);
        }

        WaitRpc();
    }

    [ClientRpc]
    private void WaitRpc()
    {
        // Each client answers with its own local player id.
        WaitCmd(LocalPlayer.Player.Id);
    }

    /// <summary>
    /// Callable from any client. An id that is not in the list is a no-op removal. When the list
    /// empties, the flag resets and the eat sequence starts.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void WaitCmd(int id)
    {
        _playerWaitList.Remove(id);
        if (_playerWaitList.Count == 0)
        {
            _isWaitingPlayerMessage = false;
            OnEatPlayerAsync().Forget();
        }
    }

    #endregion

    /// <summary>
    /// Only one item exists at a time. Spawning it clears the chain, switches the face renderers,
    /// and puts the path chase into protect mode with the first duration, which WaitForNaedanRun
    /// later replaces with the regular one.
    /// </summary>
    public void SpawnItem()
    {
        if (_naedanItem != null)
            return;

        _playerSnakeChain?.RpcClearChain();
        _naedanItem = Database.Search<Data.Items.Item>("Item_SnakeRock")
            .Spawn((Vector2)transform.position, Quaternion.identity, float.NaN, ItemSpawnType.Drop);
        RpcPlayNaedanAppearSoundEffect(transform.position);
        RpcSetFace(false);

        _naedanItem.OnRemoveEvent += OnNaedanItemRemoved;
        
        if (BossPathChase != null)
        {
            BossPathChase.IsProtectMode = true;
            BossPathChase.ProtectPresetDuration = _currentState.ProtectPresetFirstDuration;
            WaitForNaedanRun(_currentState.ProtectPresetFirstDuration).Forget();
        }
    }

    [ClientRpc]
    private void RpcPlayNaedanAppearSoundEffect(Vector3 position)
    {
        SoundManager.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Moldy_MaceActivePop, Position = position, Volume = 1, MinDistance = 3,
            MaxDistance = 30f
        });
    }

    [ClientRpc]
    private void RpcSetFace(bool naedanOn)
    {
        _naedanRenderers.ForEach(renderer => renderer.enabled = naedanOn);
        _noNaedanRenderers.ForEach(renderer => renderer.enabled = !naedanOn);
    }

    private async UniTask WaitForNaedanRun(float duration)
    {
        await UniTask.WaitForSeconds(duration, false, PlayerLoopTiming.Update, LifetimeCancellationToken);
        if (BossPathChase != null)
        {
            BossPathChase.ProtectPresetDuration = _currentState.ProtectPresetDuration;
        }
    }

    /// <summary>
    /// Undoes SpawnItem: clears the reference, re-enables cursing, restores the face renderers and
    /// leaves protect mode.
    /// </summary>
    private void OnNaedanItemRemoved(object sender, ItemEventArgs e)
    {
        _naedanItem = null;
        CanCurse = true;
        RpcSetFace(true);
        
        if (BossPathChase != null)
        {
            BossPathChase.IsProtectMode = false;
        }
    }
    
    /// <summary>
    /// Targets a random available player when no item exists, otherwise the item's LivingEntity
    /// component.
    /// </summary>
    public Entity GetTarget()
    {
        if (_naedanItem == null)
        {
            return PlayerManager.GetAvailablePlayers().RandomPick();
        }

        return _naedanItem.GetComponent<LivingEntity>();
    }



    /// <summary>
    /// Unlike the tail detection, the vertical part is multiplied here. With a yRatio of 0.5 and
    /// range 1.2, an item 2 units above counts as 1 away and is eaten. Items that are held or not
    /// grounded are ignored.
    /// </summary>
    public void CheckNaedanItemIsDetected(Vector3 position, float detectRange, float yRatio = 1)
    {
        if (_naedanItem == null || _naedanItem.IsHeld || !_naedanItem.IsGrounded)
            return;

        var toItemVector = _naedanItem.transform.position - position;
        toItemVector.y *= yRatio;
        if (toItemVector.magnitude <= detectRange)
        {
            OnEatNaedanItem();
        }
    }

    public void OnEatNaedanItem()
    {
        if (_naedanItem == null)
            return;

        RpcPlayEatSoundEffect();
        _naedanItem.Remove();
        _naedanItem = null;
    }
    
    /// <summary>
    /// Clears any existing chain before starting a new one and returns what InitializeSnakeChain
    /// returns, or null without a chain component.
    /// </summary>
    public Player StartCurse()
    {
        _playerSnakeChain?.Clear();
        return _playerSnakeChain?.InitializeSnakeChain();
    }

    #endregion
    
    #region Groan

    /// <summary>
    /// Being hit by the item with this id breaks it and sends the boss into Groggy, with effects at
    /// the item sprite.
    /// </summary>
    private void OnTakeDamageByItem(AttackEvent attackEvent, Item item)
    {
        if (item.Data.Id == "Item_SnakeRock")
        {
            item.GetComponent<BreakHandle>().OnBreak(new AttackEvent(attackEvent.attacker, 1, new(), new(), 0));
            GoGoGroggy();
            RpcGroggyEffect(item.itemSpriteTransform.position);
        }
    }
    
    [ClientRpc]
    public void RpcGroggyEffect(Vector2 pos)
    {
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_groggyEffectPrefab, transform.position, Vector2.zero);
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_maceHeadBreakEffectPrefab, pos, Vector2.zero);
        SoundManager.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Boss_Groggy, Position = pos, Volume = 1, MinDistance = 3, MaxDistance = 30f
        });
    }

    #endregion
    
    #region Darken

    /// <summary>
    /// Example: with 3 non-player tails at groggy start, this stays true while at least 2 remain.
    /// </summary>
    public bool CanDamage => groggyTailCount-1 <= GetTailCountForGroggy();
    
    /// <summary>
    /// Server only. A copy retargeted at the head is routed to OnAttacked, while the original event
    /// is stripped of effect, text, processing and knockback.
    /// </summary>
    private void TakeDamageProcessor(AttackEvent attackEvent)
    {
        if(!NetworkServer.active)
            return;
        
        AttackEvent headEvent = new AttackEvent(attackEvent)
        {
            target = CurrentEntity
        };
        
        attackEvent.ignoreEffect = true;
        attackEvent.ignoreText = true;
        attackEvent.isProcessable = false;
        attackEvent.knockBackTime = 0;
        OnAttacked(headEvent);
    }
    
    /// <summary>
    /// Item-throw damage is ignored. Other damage goes to the final tail as a non-processable
    /// event, then every tail and the head show hit feedback.
    /// </summary>
    public void OnAttacked(AttackEvent attackEvent)
    {
        if(!NetworkServer.active)
            return;
        
        if (attackEvent.damageType.HasAnyFlag(DamageType.ItemThrow))
            return;
        
        var lastTailController = _tailControllers.Last();
        if (lastTailController == null)
        {
            return;
        }

        AttackEvent tailDamageEvent = new AttackEvent(attackEvent)
        {
            isProcessable = false,
            target = CurrentEntity
        };
        lastTailController.CurrentEntity.TakeDamage(tailDamageEvent);
        
        foreach (var tailController in _tailControllers)
        {
            DamageFeedback(tailController.CurrentEntity, attackEvent);
        }
        DamageFeedback(CurrentEntity, attackEvent);
    }
    #endregion

    [ClientRpc]
    public void DamageFeedback(LivingEntity target, AttackEvent attackEvent)
    {
        if (target == null)
            return;

        target.HighLightFeedback(attackEvent);
    }
    #region Effect

    [ClientRpc]
    private void RpcCreateEffect(Vector3 position, Vector3 direction)
    {
        if (_particleEffectPrefab != null)
        {
            EffectManager.Instance.CreateWeaponEffect(position, direction, _particleEffectPrefab);
        }
    }

    [ClientRpc]
    private void RpcPlayEatSoundEffect()
    {
        SoundManager.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.SnakeBoss_Gulp, Position = transform.position, Volume = 1, MinDistance = 3,
            MaxDistance = 30f
        });
    }

    [ClientRpc]
    private void RpcPlayPuffSoundEffect(Vector3 position)
    {
        SoundManager.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.SnakeBoss_Puff, Position = position, Volume = 1, MinDistance = 3, MaxDistance = 30f
        });
    }

    [ClientRpc]
    private void RpcPlayBongSoundEffect(Vector3 position)
    {
        SoundManager.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.SnakeBoss_Gulping, Position = position, Volume = 1, MinDistance = 3, MaxDistance = 30f
        });
    }

    [ClientRpc]
    private void RpcPlayPopSoundEffect(Vector3 position)
    {
        SoundManager.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.SnakeBoss_Pop, Position = position, Volume = 1, MinDistance = 3, MaxDistance = 30f
        });
    }

    /// <summary>
    /// Called before and after tail-freezing sequences so that every client stops or resumes trail
    /// recording together.
    /// </summary>
    [ClientRpc]
    private void RpcChangeTailUpdateState(bool isUpdate)
    {
        _updateTailPositions = isUpdate;
    }

    /// <summary>
    /// Subscribed in Awake to the chain connect event to show the edge UI for the chained player.
    /// </summary>
    public void SetLeader(Player player)
    {
        _snakeEdgeUI?.Show(player);
    }

    public void ClearLeader()
    {
        _snakeEdgeUI?.Hide();
    }

    #endregion
}
