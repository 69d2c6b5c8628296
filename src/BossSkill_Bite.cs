/*
 * Runs a boss's repeated bite attack over the network. The server picks an aim point, predicts
 * where a player will be, stretches the boss's head toward that point, damages and pushes whatever
 * the head passes, then pulls the head back. Skill sets up each bite and the SetSkillLength
 * override starts WaitOnAttack, which awaits Charge, Bite, Wait and Release in that order.
 * Afterwards it either re-enters Skill for another bite or absorbs the boss's NaedanItem and ends.
 * Repeat counters, the player order, SkillCancellationTokenSource and the phase snapshot are
 * shared state, reset in GoSkill, EndSkillAsync and Init. Client RPCs mirror head motion, effects
 * and sounds, and most of them skip their body when NetworkServer.active so a host does not run
 * both paths.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;
using ZLinq;

/// <summary>
/// Inherits members such as Target, Direction, AttackedEntity and Shot, and moves only
/// RafflesiaBoss.HeadTransform's local position during a bite.
/// </summary>
public class BossSkill_Bite : BossSkill_Spike
{
    /// <summary>
    /// One frame of the boss animations, which run at 60 frames a second.
    /// </summary>
    private const float FRAME_TIME = 1f / 60f;

    /// <summary>
    /// Animator parameter hashes are computed once, so the per-frame SetFloat and SetTrigger calls
    /// skip string lookups.
    /// </summary>
    protected static readonly int AttackHash = Animator.StringToHash("Bite");
    protected static readonly int ChargeSpeedHash = Animator.StringToHash("ChargeSpeed");
    protected static readonly int BiteSpeedHash = Animator.StringToHash("BiteSpeed");
    protected static readonly int WaitSpeedHash = Animator.StringToHash("WaitSpeed");
    protected static readonly int ReleaseSpeedHash = Animator.StringToHash("ReleaseSpeed");
    protected static readonly int RoarHash = Animator.StringToHash("Roar");
    protected static readonly int GetToothHash = Animator.StringToHash("GetTooth");
    protected static readonly int GroggyReturnProgressHash = Animator.StringToHash("GroggyReturnProgress");
    protected static readonly int IsGroggyReturningHash = Animator.StringToHash("IsGroggyReturning");

    /// <summary>
    /// Lazily loaded effect used by RpcCreateBiteEffect once per bite; the serialized
    /// _biteEffectPrefab is the per-hit effect that SpawnBiteEffect places on each struck entity.
    /// </summary>
    private CyvaVan.Util.LazyResource<GameObject> _biteEffect =
        new CyvaVan.Util.LazyResource<GameObject>("RafflesiaBiteEffect");

    /// <summary>
    /// Only attack points active in the hierarchy are used. _headObjects and _headMovePositions are
    /// parallel lists: the index of the first active head picks the move position.
    /// </summary>
    [SerializeField] private List<Transform> _biteAttackPoints = new List<Transform>();
    [SerializeField] private List<GameObject> _headObjects = new List<GameObject>();
    [SerializeField] private List<Transform> _headMovePositions = new List<Transform>();
    [SerializeField] private AnimationCurve _attackMoveCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [SerializeField] private AnimationCurve _attackEndMoveCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    /// <summary>
    /// Refilled from PlayerManager on every GoSkill and walked by _currentPlayerIndex in
    /// random-target mode.
    /// </summary>
    private List<Player> _targetPlayers = new List<Player>();

    /// <summary>
    /// Clamp how far the head reaches in LastSettingTargetPosition; _minMoveDistance also floors
    /// the distance ApplyMoveDistance uses for speed scaling.
    /// </summary>
    [SerializeField] private float _minMoveDistance = 5f;
    [SerializeField] private float _maxMoveDistance = 10f;

    /// <summary>
    /// The range is inclusive: GoSkill adds 1 to the max because integer Random.Range excludes its
    /// upper bound, so 3..4 yields 3 or 4.
    /// </summary>
    [Header("그로기 아이템 소환 랜덤 범위")]
    [SerializeField] private int _minToothDropCount = 3;
    [SerializeField] private int _maxToothDropCount = 4;

    /// <summary>
    /// When set, bites cycle through every player for biteCycle rounds after a roar instead of
    /// repeating on the searched target; GoSkill also sends this value as the rage flag of the
    /// start sound.
    /// </summary>
    [Header("타겟 설정")] 
    [SerializeField] private bool _isRandomTarget;
    /// <summary>
    /// Set after the first item spawn, so ShouldSpawnItem spawns at most once per GoSkill.
    /// </summary>
    bool _isAlreadySpawnItem;
    
    // 원래 타겟 위치
    private Vector3 _randomTargetPosition;

    /// <summary>
    /// World-space Bezier points of the last-attack release path, kept only for gizmo drawing; null
    /// means no such path has been recorded since the last reset.
    /// </summary>
    private Vector3? _cachedStartPoint;
    private Vector3? _cachedEndPoint;
    private Vector3? _cachedControlPoint1;
    private Vector3? _cachedControlPoint2;

    [Header("공격 범위설정")]
    [SerializeField] private float _closeAttackRange = 2f;
    /// <summary>
    /// YRatio = cos(FloorAngle) squashes or stretches vertical distances to match the tilted floor;
    /// 45° gives about 0.707.
    /// </summary>
    [SerializeField] protected float FloorAngle = 45f;
    [SerializeField] private float _biteAttackScale = 4f;
    /// <summary>
    /// Number of full passes over the player list in random-target mode.
    /// </summary>
    [SerializeField] private int biteCycle = 2;

    [Header("애니 시간")]
    [SerializeField] private float _additionalMoveTimePerUnit = 0.1f;
    /// <summary>
    /// Pause in EndSkillAsync before StopSkill.
    /// </summary>
    [SerializeField] private float _endDelay = 1f;
    [SerializeField] private GameObject _biteEffectPrefab;
    /// <summary>
    /// Items already pushed during the current bite, cleared at the start of every Skill call.
    /// </summary>
    private int _randomToothDropCount;
    private List<Item> _attackedItem = new List<Item>();

    /// <summary>
    /// Three parallel multiplier sets: the first bite (_repeatCount 1), the last bite
    /// (IsLastAttack) and every other bite. The first-bite check runs first, so it wins when a bite
    /// is both first and last.
    /// </summary>
    [Header("첫 공격시 시간 멀티플라이어")]
    [SerializeField] private float _firstWatchTargetDuration = 0.4f;
    [SerializeField] private float _firstChargeAttackSpeedMultiplier = 1.0f;
    [SerializeField] private float _firstBiteMoveSpeedMultiplier = 1.0f;
    [SerializeField] private float _firstWaitAttackSpeedMultiplier = 1.0f;
    [SerializeField] private float _firstReleaseMoveSpeedMultiplier = 1.0f;

    [Header("시간 멀티플라이어")]
    [SerializeField] private float _watchTargetDuration = 0.4f;
    [SerializeField] private float _chargeAttackSpeedMultiplier = 1.0f;
    [SerializeField] private float _biteMoveSpeedMultiplier = 1.0f;
    [SerializeField] private float _waitAttackSpeedMultiplier = 1.0f;
    [SerializeField] private float _releaseMoveSpeedMultiplier = 1.0f;

    [Header("마지막 반복시 시간 멀티플라이어")] 
    [SerializeField] private float _lastWatchTargetDuration = 0.4f;
    [SerializeField] private float _lastChargeAttackSpeedMultiplier = 1.0f;
    [SerializeField] private float _lastBiteMoveSpeedMultiplier = 1.0f;
    [SerializeField] private float _lastWaitAttackSpeedMultiplier = 1.0f;
    [SerializeField] private float _lastReleaseMoveSpeedMultiplier = 1.0f;

    /// <summary>
    /// Bites per GoSkill when not in random-target mode.
    /// </summary>
    [Header("반복횟수")]
    [SerializeField] private int _maxRepeatCount = 1;
    /// <summary>
    /// Extra reach past a fixed target, so the head overshoots it; not added in random-target mode.
    /// </summary>
    [Header("플레이어를 지나치는 정도")]
    [SerializeField] private float _passOverDistance = 2f;

    [Header("광폭화 공격 거리")]
    [SerializeField] private float _enragedMinMoveDistance = 8f;
    [SerializeField] private float _enragedMaxMoveDistance = 15f;
    [SerializeField] private float _distanceDistributionPower = 1.0f;
    
    // 머리 회전

    private float _currentRotation = 180f;
    
    /// <summary>
    /// When true, Charge fires the inherited Shot at the start of every bite.
    /// </summary>
    [Header("럴커 공격을 할지")]
    [SerializeField] private bool _useLurkerAttack = true;
    
    /// <summary>
    /// Counts Skill calls since GoSkill; it is 1 during the first bite.
    /// </summary>
    private int _repeatCount;
    
    /// <summary>
    /// Index into _targetPlayers for random-target mode; advanced after each bite in WaitOnAttack.
    /// </summary>
    private int _currentPlayerIndex;
    
    /// <summary>
    /// Completed passes over _targetPlayers, compared against biteCycle.
    /// </summary>
    private int _currentCycle;
    
    /// <summary>
    /// World offset from the boss to the active head's move position, refreshed in
    /// LastSettingTargetPosition and used by Bite to aim.
    /// </summary>
    private Vector3 _moveOffset;
    
    /// <summary>
    /// Curves map the elapsed fraction of each absorb step to the Lerp factor of the beam end and
    /// the sprite.
    /// </summary>
    [Header("내단흡수 커브")]
    [SerializeField] private AnimationCurve _naedanAbsorbCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [SerializeField] private AnimationCurve _naedanAbsorbReleaseCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [SerializeField] private float _naedanAbsorbDuration = 1f;
    [SerializeField] private float _naedanAbsorbReleaseDuration = 1f;
    /// <summary>
    /// Wait after the roar trigger before the first random-target bite.
    /// </summary>
    private const float RoarDuration = 1.25f;
    
    /// <summary>
    /// World point the current bite aims at; written by SetTargetPosition and reclamped by
    /// LastSettingTargetPosition.
    /// </summary>
    private Vector3 _targetPos;
    
    /// <summary>
    /// Frame counts per phase, turned into seconds with FRAME_TIME ÷ speed; _attackEffectFrame and
    /// _stopMoveFrame are measured from the start of Bite.
    /// </summary>
    [Header("Bite Animation Settings")]
    [SerializeField] private int _attackEffectFrame = 45; // 이펙트와 추격 멈춤 타이밍
    [SerializeField] private int _stopMoveFrame = 80; // 머리 이동 멈춤 타이밍
    [SerializeField] private int _chargeAnimationFrame = 1; // Charging 애니메이션 프레임
    [SerializeField] private int _biteAnimationFrame = 2; // Biting 애니메이션 프레임
    [SerializeField] private int _waitAnimationFrame = 3; // Waiting 애니메이션 프레임
    [SerializeField] private int _releaseAnimationFrame = 4; // Releasing 애니메이션 프레임
    /// <summary>
    /// Fraction of the charge time that passes before IsHideActive(false); 1 means at the very end
    /// of charging.
    /// </summary>
    [SerializeField] private float _chargeHideDelayRatio = 1f;
    
    /// <summary>
    /// Per-bite speeds set by ApplyMoveDistance; bite and release include the distance scale
    /// factor.
    /// </summary>
    private float _chargeSpeedMultiplier = 1f; // Charging 속도 배율
    private float _biteSpeedMultiplier = 1f; // Biting 속도 배율
    private float _waitSpeedMultiplier = 1f; // Waiting 속도 배율
    private float _releaseSpeedMultiplier = 1f; // Releasing 속도 배율
    /// <summary>
    /// Maximum degrees the head's reach may turn away from its rest direction toward the target in
    /// Bite.
    /// </summary>
    private const float AngleLimit = 30f;

    /// <summary>
    /// Snapshot of how far the head is extended, so StartGroggyReturn can retract from the real
    /// pose. Progress is 0 while charging, rises during Bite, stays 1 in Wait and falls back to 0
    /// during Release.
    /// </summary>
    private float _currentProgress;
    private CurrentState _currentState;
    private Vector2 _currentMoveLocalOffset = Vector2.zero;
    /// <summary>
    /// Seconds to retract a fully extended head in GroggyReturn, scaled down by the current
    /// progress.
    /// </summary>
    [SerializeField] private float _groggyReleaseTime = 1f;
    [SerializeField] private AnimationCurve _groggyReturnCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    /// <summary>
    /// Phase of the current bite, sent to clients by RpcStartGroggyReturn.
    /// </summary>
    private enum CurrentState
    {
        None,
        Charging,
        Biting,
        Waiting,
        Releasing
    }

    public override bool IsAttackable => CheckTargetDistance();

    /// <summary>
    /// Measures reach in floor space by dividing the vertical gap by YRatio before comparing with
    /// SkillRange. Example: a target 1 unit straight above with FloorAngle 45 counts as about 1.41
    /// units, which is inside the default range of 2.
    /// </summary>
    private bool CheckTargetDistance()
    {
        if (this.BossBase.SearchTarget.TargetEntity == null)
        {
            return false;
        }

        Vector3 delta = this.BossBase.SearchTarget.TargetEntity.transform.position - this.BossBase.CurrentEntity.transform.position;
        delta.y /= YRatio;
        return delta.magnitude <= SkillRange;
    }

    public override float SkillRange => _closeAttackRange;
    protected float YRatio => Mathf.Cos(FloorAngle * Mathf.Deg2Rad);
    
    /// <summary>
    /// Picks the fallback aim point. It turns the running angle 20–90° further and picks a distance
    /// between _enragedMinMoveDistance and the smaller of _enragedMaxMoveDistance and the distance
    /// to the farther bounds corner. It then squashes the vertical part by YRatio and clamps the
    /// result into the WorldBound collider's bounds.
    /// </summary>
    private Vector3 GetRandomWorldPositionAroundBoss()
    {
        Bounds groundBounds = WorldBound.Collider2D.bounds;
        Vector3 bossPosition = this.BossBase.transform.position;
    
        // 보스에서 어비스 끝까지의 최대 거리 계산 (사분면별 최대 거리 고려)
        float maxDistanceToAbyss = Mathf.Max(
            Vector2.Distance(bossPosition, new Vector2(groundBounds.min.x, groundBounds.min.y)), // 왼쪽 아래
            Vector2.Distance(bossPosition, new Vector2(groundBounds.max.x, groundBounds.max.y))  // 오른쪽 위
        );
    
        // 원하는 범위에서 어비스 거리를 넘지 않도록 최대 거리 조절
        float adjustedMaxDistance = Mathf.Min(_enragedMaxMoveDistance, maxDistanceToAbyss);

        // The angle stays in [180, 360) because it starts at 180 and only grows, so the sine is
        // never positive and offsets do not point upward. Example: 310 + 70 = 380, and (200 % 180)
        // + 180 = 200.
        float randomOffsetAngle = UnityEngine.Random.Range(20f, 90f);
        _currentRotation += randomOffsetAngle;
        _currentRotation = (_currentRotation - 180f) % 180f + 180f;

        float randomAngle = _currentRotation * Mathf.Deg2Rad;
        
        // Example: min 8, max 15, random 0.5 and power 1 give 8 + 0.5 × 7 = 11.5; power 2 gives 8
        // + 0.25 × 7 = 9.75.
        float randomDistance = _enragedMinMoveDistance + 
                               (Mathf.Pow(UnityEngine.Random.Range(0f, 1f), _distanceDistributionPower) * (adjustedMaxDistance - _enragedMinMoveDistance));

        Vector3 offset = new Vector3(
            Mathf.Cos(randomAngle) * randomDistance,
            Mathf.Sin(randomAngle) * randomDistance * YRatio,
            0f
        );

        Vector3 worldPosition = bossPosition + offset;

        // 어비스 범위 제한
        worldPosition.x = Mathf.Clamp(worldPosition.x, groundBounds.min.x, groundBounds.max.x);
        // Clamping can shorten the offset at the arena edge, so the final point may be nearer than
        // the chosen distance.
        worldPosition.y = Mathf.Clamp(worldPosition.y, groundBounds.min.y, groundBounds.max.y);
    
        return worldPosition;
    }

    /// <summary>
    /// Entry point for the whole attack. It resets counters, the cached Bezier points and the item
    /// flag, fixes the player order and the drop count, then hands over to base.GoSkill.
    /// </summary>
    public override void GoSkill(Entity target)
    {
        _repeatCount = 0;
        _currentPlayerIndex = 0;
        _currentCycle = 0;
        _cachedStartPoint = null;
        _cachedEndPoint = null;
        _cachedControlPoint1 = null;
        _cachedControlPoint2 = null;
        _isAlreadySpawnItem = false;
        this.RafflesiaBoss.WaitForReleaseNaedanItem = false;
        RpcPlayBiteStartSound(_isRandomTarget);
        SetPlayerOrder();
        this.RafflesiaBoss.IsHideActive(true);

        // Only the server tells clients to replace their token source; clients run their
        // head-motion loops on their own source.
        if (NetworkServer.active)
        {
            RpcSkillCancellationTokenSource();
        }

        // Rolled once per GoSkill; ShouldSpawnItem compares it against _repeatCount.
        _randomToothDropCount = UnityEngine.Random.Range(_minToothDropCount, _maxToothDropCount + 1);
        
        base.GoSkill(target);
    }

    /// <summary>
    /// Clients cancel any loop left from an earlier use and make a fresh source linked to
    /// destroyCancellationToken, so their loops also stop when this object is destroyed. The host
    /// skips the body.
    /// </summary>
    [ClientRpc]
    private void RpcSkillCancellationTokenSource()
    {
        if (NetworkServer.active) return;
        SkillCancellationTokenSource?.Cancel();
        SkillCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
    }

    /// <summary>
    /// Lets the server stop clients' head loops when the skill stops.
    /// </summary>
    [ClientRpc]
    private void RpcCancelSkillCancellationTokenSource()
    {
        if (NetworkServer.active) return;
        SkillCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Returns the phase, gizmo cache, extra head angle and head position to rest. On the server it
    /// also cancels the clients' loops before the base stop runs.
    /// </summary>
    public override void StopSkill()
    {
        _currentState = CurrentState.None;
        _cachedStartPoint = null;
        _cachedEndPoint = null;
        _cachedControlPoint1 = null;
        _cachedControlPoint2 = null;
        this.RafflesiaWatch.SetPlusAngle(0);
        this.RafflesiaBoss.HeadTransform.localPosition = Vector3.zero;

        if (NetworkServer.active)
        {
            RpcCancelSkillCancellationTokenSource();
        }

        base.StopSkill();
    }

    /// <summary>
    /// Snapshot of the current players in PlayerManager order; a player who joins mid-attack is not
    /// added until the next GoSkill.
    /// </summary>
    private void SetPlayerOrder()
    {
        _targetPlayers.Clear();

        _targetPlayers.AddRange(PlayerManager.Players.Select(x => x.Player).ToList());

        _currentPlayerIndex = 0;
    }

    /// <summary>
    /// Sets up one bite: an optional roar, a target search, a watch-then-aim sequence with
    /// predicted positions, and the attack trigger. WaitOnAttack re-enters it for repeats, so
    /// counters are not reset here. If the search finds no target, the skill stops.
    /// </summary>
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        _currentState = CurrentState.None;
        _currentProgress = 0f;
        _currentMoveLocalOffset = Vector2.zero;
        
        // The roar plays only before the first bite of a random-target run.
        if (_repeatCount == 0 && _isRandomTarget)
        {
            this.RafflesiaWatch.RpcResetWatch();
            BossAnimator.SetTrigger(RoarHash);
            await UniTask.Delay((int)(RoarDuration * 1000), cancellationToken: cancellationToken);
        }

        _repeatCount++;
        _attackedItem.Clear();
        // The target is searched again for every bite, so repeats can switch targets.
        this.BossBase.SearchTarget.Search(true);
        if (this.BossBase.SearchTarget.TargetEntity == null)
        {
            StopSkill();
            return;
        }

        // Picks the watch time from the first, last or regular set, in the same order as
        // ApplyMoveDistance.
        float watchTargetDuration;
        if (_repeatCount == 1)
        {
            watchTargetDuration = _firstWatchTargetDuration;
        }
        else if (IsLastAttack())
        {
            watchTargetDuration = _lastWatchTargetDuration;
        }
        else
        {
            watchTargetDuration = _watchTargetDuration;
        }

        // Divided by the regular charge multiplier, whichever set was picked; for example 0.4 s at
        // multiplier 2 becomes 0.2 s.
        watchTargetDuration /= _chargeAttackSpeedMultiplier;
        
        this.RafflesiaWatch.SetWatchCurrentTarget(false);
        _randomTargetPosition = GetRandomWorldPositionAroundBoss();
        Target = this.BossBase.SearchTarget.TargetEntity;
        
        // Aims ahead by the charge time plus the 80% of watching still to come. With watch 0.4 s,
        // one charge frame and speed 1, that is 1/60 + 0.32 ≈ 0.337 s. _chargeSpeedMultiplier
        // still holds the previous ApplyMoveDistance value here, or 1 before any.
        SetTargetPosition(FrameAndSpeed(_chargeAnimationFrame,_chargeSpeedMultiplier) + watchTargetDuration * 0.8f);
        Direction = (_targetPos - this.BossBase.transform.position).normalized;
        this.RafflesiaWatch.SetWatchDir(Direction, watchTargetDuration);
        
        await UniTask.WaitForSeconds(watchTargetDuration * 0.8f, cancellationToken: cancellationToken);
        
        // Re-aims after watching with only the charge time left, so the prediction reflects the
        // player's latest movement.
        SetTargetPosition(FrameAndSpeed(_chargeAnimationFrame,_chargeSpeedMultiplier));
        
        // The lurker pattern follows the same player the bite targets.
        if (Target is Player player)
        {
            SpikeTargetLurkerPattern.TargetPlayer = player;
        }
        
        BossAnimator.SetTrigger(AttackHash);
        float delay = watchTargetDuration * 0.2f;
        await UniTask.WaitForSeconds(delay, cancellationToken: cancellationToken);
        // Final re-aim after the trigger, with the delay already spent removed from the lead time.
        SetTargetPosition(FrameAndSpeed(_chargeAnimationFrame,_chargeSpeedMultiplier) - delay);
    }

    /// <summary>
    /// Chooses _targetPos: the target's position, or its predicted position after attackDelayTime
    /// if it is a Player. In random-target mode the player at _currentPlayerIndex replaces Target
    /// (a dead player uses its current position), and an empty entry or an index past the list
    /// falls back to _randomTargetPosition. It then refreshes the phase speeds.
    /// </summary>
    private void SetTargetPosition(float attackDelayTime)
    {
        // Computed before the null check, so with no target the offset angle becomes 0. The setter
        // also syncs the angle to clients.
        TargetOffsetAngle = GetDeltaAngle();
        
        // 대상 위치 찾기
        if (Target == null)
        {
            return;
        }
        
        _targetPos = Target.transform.position;
        if (Target != null)
        {
            if (Target is Player player)
            {
                _targetPos = player.GetFuturePosition(attackDelayTime);
            }
        }

        // 리스트에서 대상 선택
        if (_isRandomTarget)
        {
            if (_targetPlayers.Count > 0 && _currentPlayerIndex < _targetPlayers.Count)
            {
                Player currentPlayer = _targetPlayers[_currentPlayerIndex];
                if (currentPlayer != null)
                {
                    Target = currentPlayer;
                    if (currentPlayer.IsDead == false)
                    {
                        _targetPos = currentPlayer.GetFuturePosition(attackDelayTime);
                    }
                    else
                    {
                        _targetPos = currentPlayer.transform.position;
                    }
                }
                else
                {
                    _targetPos = _randomTargetPosition;
                }
            }
            else
            {
                _targetPos = _randomTargetPosition;
            }
        }
        
        ApplyMoveDistance();
    }
    
    /// <summary>
    /// Builds the final reach vector for Bite. The boss-to-target vector is mirrored on x when the
    /// boss faces left, so it is expressed in the facing frame, and then its length is clamped.
    /// </summary>
    private Vector3 LastSettingTargetPosition()
    {
        Vector3 direction = _targetPos - this.BossBase.transform.position;
        bool isLeft = this.BossWatch.IsWatchingLeft;
        direction.x *= isLeft ? -1f : 1f;
        int index = _headObjects.FindIndex(head => head.activeInHierarchy);
        Vector3 headPosition = _headMovePositions[index].position;
        _moveOffset = headPosition - this.BossBase.transform.position;

        // Length rule: at least _minMoveDistance, plus _passOverDistance for a fixed target, at
        // least the head's own offset, at most _maxMoveDistance. Example: target 3 away, min 5,
        // pass-over 2, offset 4, max 10 gives max(5,3)+2 = 7, then max(7,4) = 7, under 10.
        float newMagnitude = Mathf.Max(_minMoveDistance, direction.magnitude);
        
        if (!_isRandomTarget)
        {
            newMagnitude += _passOverDistance;
        }

        newMagnitude = Mathf.Max(newMagnitude, _moveOffset.magnitude);
        
        if (newMagnitude > _maxMoveDistance)
        {
            newMagnitude = _maxMoveDistance;
        }
        
        _targetPos = this.BossBase.transform.position + direction.normalized * newMagnitude;
        
        // Speeds are recomputed from the clamped reach; Bite and Release then use these.
        ApplyMoveDistance();
        
        direction = _targetPos - this.BossBase.transform.position;
        Direction = direction.normalized;
        // Direction is flipped back to world space for hit tests and effects, while the returned
        // vector stays in the facing frame.
        Direction.x *= isLeft ? -1f : 1f;
        return direction;
    }

    // 초기화
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        // After base wiring, resets counters, the rotation seed and the gizmo cache, and hides the
        // absorb sprite.
        base.Init(bossBase, bossMove, bossWatch, animator);
        _repeatCount = 0;
        _currentPlayerIndex = 0;
        _currentCycle = 0;

        _currentRotation = 180f;
        _naedanAbsorbSpriteRenderer.enabled = false;
        
        _cachedStartPoint = null;
        _cachedEndPoint = null;
        _cachedControlPoint1 = null;
        _cachedControlPoint2 = null;
    }

    /// <summary>
    /// For example, 1 frame at multiplier 0.5 is 2/60 ≈ 0.033 s.
    /// </summary>
    private float FrameAndSpeed(int frame, float speedMultiplier)
    {
        return FRAME_TIME * frame / speedMultiplier;
    }

    /// <summary>
    /// Picks the speed set for the current bite and slows bite and release by 1/(1 + distance ×
    /// _additionalMoveTimePerUnit), with the distance at least _minMoveDistance. Example: 10 units
    /// at 0.1 gives a factor of 0.5, so bite and release take twice as long; a 2-unit reach still
    /// counts as 5, giving ≈ 0.667. Only ChargeSpeed is pushed to the animator here.
    /// </summary>
    private void ApplyMoveDistance()
    {
        float moveDistance = Mathf.Max(Vector3.Distance(this.BossBase.transform.position, _targetPos), _minMoveDistance) * _additionalMoveTimePerUnit;
        float scaleFactor = 1.0f / (1.0f + moveDistance);
        
        float chargeSpeed;
        float biteSpeed;
        float waitSpeed;
        float releaseSpeed;

        if (_repeatCount == 1)
        {
            chargeSpeed = _firstChargeAttackSpeedMultiplier;
            biteSpeed = _firstBiteMoveSpeedMultiplier;
            waitSpeed = _firstWaitAttackSpeedMultiplier;
            releaseSpeed = _firstReleaseMoveSpeedMultiplier;
        }
        else if (IsLastAttack())
        {
            chargeSpeed = _lastChargeAttackSpeedMultiplier;
            biteSpeed = _lastBiteMoveSpeedMultiplier;
            waitSpeed = _lastWaitAttackSpeedMultiplier;
            releaseSpeed = _lastReleaseMoveSpeedMultiplier;
        }
        else
        {
            chargeSpeed = _chargeAttackSpeedMultiplier;
            biteSpeed = _biteMoveSpeedMultiplier;
            waitSpeed = _waitAttackSpeedMultiplier;
            releaseSpeed = _releaseMoveSpeedMultiplier;
        }
        
        _chargeSpeedMultiplier = chargeSpeed;
        _biteSpeedMultiplier = biteSpeed * scaleFactor;
        _waitSpeedMultiplier = waitSpeed;
        _releaseSpeedMultiplier = releaseSpeed * scaleFactor;
        
        BossAnimator.SetFloat(ChargeSpeedHash, _chargeSpeedMultiplier);
    }

    /// <summary>
    /// Once the base has recorded the skill length, the phase sequence starts as a fire-and-forget
    /// task.
    /// </summary>
    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);

        WaitOnAttack().Forget();
    }

    /// <summary>
    /// Runs one bite's phases in order, each awaiting the previous, then decides whether to chain
    /// another Skill call. A cancellation thrown inside a phase ends the task there, before the
    /// repeat and item steps.
    /// </summary>
    protected async UniTask WaitOnAttack()
    {
        // 충전
        await Charge(_chargeSpeedMultiplier);
        // Bite and release speeds reach the animator only after charging ends.
        BossAnimator.SetFloat(BiteSpeedHash, _biteSpeedMultiplier);
        BossAnimator.SetFloat(ReleaseSpeedHash, _releaseSpeedMultiplier);

        // 찌르기
        await Bite(_biteSpeedMultiplier);
        
        // On the bite that spawns an item, waiting runs at 30% speed, about 3.3 times longer.
        float waitSpeedMultiplier = ShouldSpawnItem() ? _waitSpeedMultiplier * 0.3f : _waitSpeedMultiplier;
        BossAnimator.SetFloat(WaitSpeedHash, waitSpeedMultiplier);

        // 대기
        await Wait(waitSpeedMultiplier);

        // 릴리즈
        await Release(_releaseSpeedMultiplier);

        ResetPlusAngle();
        this.RafflesiaBoss.IsHideActive(true);

        // A null source means the skill was stopped, so no repeat follows.
        if (SkillCancellationTokenSource != null)
        {
            bool shouldRepeat = false;

            // Random mode moves to the next player; after the last one it wraps to index 0 and
            // counts a finished cycle. Example: 2 players with biteCycle 2 give 4 bites.
            if (_isRandomTarget)
            {
                _currentPlayerIndex++;

                if (_currentPlayerIndex >= _targetPlayers.Count)
                {
                    _currentCycle++;
                    _currentPlayerIndex = 0;
                }

                if (_currentCycle < biteCycle)
                {
                    shouldRepeat = true;
                }
            }
            else if (_repeatCount < _maxRepeatCount)
            {
                // Fixed-target mode repeats until _repeatCount reaches _maxRepeatCount.
                shouldRepeat = true;
            }

            if (shouldRepeat)
            {
                // Chains the next bite directly; GoSkill is not re-run, so counters and the player
                // order carry over.
                Skill(SkillCancellationTokenSource.Token).Forget();
                return;
            }
        }

        if (SkillCancellationTokenSource == null)
        {
            StopSkill();
            return;
        }
        
        // After the final bite, if the boss holds a NaedanItem, the boss turns toward it for 0.4
        // s, plays the GetTooth trigger and absorbs it before ending.
        Item naedanItem = this.RafflesiaBoss.NaedanItem;

        if (naedanItem != null)
        {
            // 1. buffer 시간 동안 보스가 아이템이 있는 쪽을 바라보게 하기
            Vector3 direction = naedanItem.transform.position - this.BossBase.transform.position;
            this.RafflesiaWatch.SetWatchDir(direction, 0.4f);

            // 2. SkillCancellationTokenSource가 null이면 종료
            if (SkillCancellationTokenSource == null)
            {
                EndSkillAsync().Forget();
                return;
            }

            // 3. buffer 시간 대기
            await UniTask.WaitForSeconds(0.4f, cancellationToken: SkillCancellationTokenSource.Token);

            // 4. 트리거 호출로 아이템을 가져오는 애니메이션 실행
            BossAnimator.SetTrigger(GetToothHash);

            // 5. 아이템 가져오기 실행
            RpcGetTooth(naedanItem);
            // Clients run their own GetTooth through the RPC, while the server awaits its copy
            // here.
            await GetTooth(naedanItem);
        }

        // 6. 스킬 종료
        EndSkillAsync().Forget();
    }

    /// <summary>
    /// Zeros the extra head angle both locally and on clients.
    /// </summary>
    private void ResetPlusAngle()
    {
        this.RafflesiaWatch.SetPlusAngle(0f);
        RpcResetPlusAngle();
    }

    [ClientRpc]
    private void RpcResetPlusAngle()
    {
        if (NetworkServer.active) return;
        this.RafflesiaWatch.SetPlusAngle(0f);
    }

    /// <summary>
    /// Resets counters, restores watching the current target, waits _endDelay unless the skill was
    /// already stopped, then calls StopSkill.
    /// </summary>
    private async UniTask EndSkillAsync()
    {
        _repeatCount = 0;
        _currentPlayerIndex = 0;
        _currentCycle = 0;
        this.RafflesiaBoss.IsHideActive(true);
        this.RafflesiaWatch.SetWatchCurrentTarget(true);

        if (SkillCancellationTokenSource != null)
        {
            await UniTask.WaitForSeconds(_endDelay, cancellationToken: SkillCancellationTokenSource.Token);
        }

        StopSkill();
    }

    [ClientRpc]
    private void RpcGetTooth(Item naedanItem)
    {
        if (NetworkServer.active) return;
        // 내단 감소시키기
        GetTooth(naedanItem).Forget();
    }

    /// <summary>
    /// Plays the sound, then extends the beam out to the item, then removes the item and runs the
    /// return animation.
    /// </summary>
    private async UniTask GetTooth(Item naedanItem)
    {
        RpcPlayToothGetSound();
        await GetToothAsync(naedanItem);
        await GetToothReleaseAsync(naedanItem);
    }

    /// <summary>
    /// Draws a two-point beam anchored at the tooth spawn point. Its free end moves toward the item
    /// sprite as _naedanAbsorbCurve goes from 0 to 1 over _naedanAbsorbDuration. Both ends are
    /// re-read every frame, so the beam tracks moving transforms.
    /// </summary>
    private async UniTask GetToothAsync(Item naedanItem)
    {
        if (SkillCancellationTokenSource == null)
        {
            StopSkill();
            return;
        }

        float startTime = Time.time;
        _naedanAbsorbLineRenderer.positionCount = 2;
        _naedanAbsorbLineRenderer.enabled = true;
        while (SkillCancellationTokenSource.IsCancellationRequested == false && Time.time - startTime < _naedanAbsorbDuration)
        {
            float t = Mathf.Clamp01((Time.time - startTime) / _naedanAbsorbDuration);
            t = _naedanAbsorbCurve.Evaluate(t);
            Vector3 endPosition = this.RafflesiaBoss.GetToothSpawnTransform().position;
            _naedanAbsorbLineRenderer.SetPosition(1, endPosition);
            _naedanAbsorbLineRenderer.SetPosition(0,
                Vector3.Lerp(endPosition, naedanItem.itemSpriteTransform.position, t)
            );

            try
            {
                await UniTask.Yield(cancellationToken: SkillCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the beam is hidden before rethrowing, so it does not stay on
                // screen.
                _naedanAbsorbLineRenderer.positionCount = 0;
                _naedanAbsorbLineRenderer.enabled = false;
                throw;
            }
        }
    }

    [SerializeField] private LineRenderer _naedanAbsorbLineRenderer;
    [SerializeField] private SpriteRenderer _naedanAbsorbSpriteRenderer;
    
    /// <summary>
    /// Only the server removes the item, holding WaitForReleaseNaedanItem true meanwhile. The
    /// sprite and the beam end sit at Lerp(spawn point, item's last position, curve value), so the
    /// curve decides which way the sprite travels.
    /// </summary>
    private async UniTask GetToothReleaseAsync(Item naedanItem)
    {
        if (SkillCancellationTokenSource == null)
        {
            StopSkill();
            return;
        }

        // Captured once, so the animation keeps using where the item was after it has been
        // removed.
        Vector3 removeNaedanPosition = naedanItem.itemSpriteTransform.position;

        if (NetworkServer.active)
        {
            this.RafflesiaBoss.WaitForReleaseNaedanItem = true;
            naedanItem.Remove();
        }
        _naedanAbsorbSpriteRenderer.enabled = true;

        float startTime = Time.time;
        try
        {
            while (SkillCancellationTokenSource.IsCancellationRequested == false && Time.time - startTime < _naedanAbsorbReleaseDuration)
            {
                float t = Mathf.Clamp01((Time.time - startTime) / _naedanAbsorbReleaseDuration);
                t = _naedanAbsorbReleaseCurve.Evaluate(t);

                Vector3 endPosition = this.RafflesiaBoss.GetToothSpawnTransform().position;
                _naedanAbsorbLineRenderer.SetPosition(1, endPosition);

                Vector3 newPosition = Vector3.Lerp(endPosition, removeNaedanPosition, t);
                _naedanAbsorbLineRenderer.SetPosition(0, newPosition);
                _naedanAbsorbSpriteRenderer.transform.position = newPosition;

                await UniTask.Yield(cancellationToken: SkillCancellationTokenSource.Token);
            }
        }
        finally
        {
            // Also runs when the skill is cancelled mid-release.
            if (NetworkServer.active)
            {
                this.RafflesiaBoss.WaitForReleaseNaedanItem = false;
            }
            _naedanAbsorbLineRenderer.positionCount = 0;
            _naedanAbsorbLineRenderer.enabled = false;
            _naedanAbsorbSpriteRenderer.enabled = false;
        }
        // Reached only when no cancellation was thrown, so an interrupted release plays no pop
        // sound.
        RpcPlayGroggyActivePopSound();
    }

    /// <summary>
    /// Sets the Charging phase, optionally fires Shot, then waits out the charge time split around
    /// the moment the hide state is turned off. Example: a 0.1 s charge with ratio 0.5 turns it off
    /// at 0.05 s and waits 0.05 s more; ratio 1 turns it off at the end.
    /// </summary>
    private async UniTask Charge(float speedMultiplier)
    {
        // 충전 상태 설정
        _currentState = CurrentState.Charging;
        _currentProgress = 0f;
        _currentMoveLocalOffset = Vector2.zero;

        if (_useLurkerAttack)
        {
            Shot();
        }

        if (SkillCancellationTokenSource == null)
        {
            StopSkill();
            return;
        }

        float chargeTime = FRAME_TIME * _chargeAnimationFrame / speedMultiplier;
        float delay = chargeTime * _chargeHideDelayRatio;
        await UniTask.WaitForSeconds(delay, cancellationToken: SkillCancellationTokenSource.Token);
        this.RafflesiaBoss.IsHideActive(false);
        await UniTask.WaitForSeconds(chargeTime - delay, cancellationToken: SkillCancellationTokenSource.Token);
    }
    
    /// <summary>
    /// Clients animate the head themselves from the server's target pose and duration instead of
    /// receiving per-frame positions.
    /// </summary>
    [ClientRpc]
    private void RpcBitePositionMove(Vector3 targetLocalPos, float duration)
    {
        if (NetworkServer.active) return;
        HeadBitePositionMove(targetLocalPos, duration).Forget();
    }

    [ClientRpc]
    private void RpcReleasePositionMove(float duration)
    {
        if (NetworkServer.active) return;
        HeadReleasePositionMove(duration).Forget();
    }
    
    /// <summary>
    /// Client-side head extension, eased from the current local position to targetLocalPos with
    /// _attackMoveCurve. The extra angle ramps to full by a quarter of the duration (t × 4). After
    /// the loop, the pose snaps to the exact end values.
    /// </summary>
    private async UniTask HeadBitePositionMove(Vector3 targetLocalPos, float duration)
    {
        Vector3 startPos = this.RafflesiaBoss.HeadTransform.localPosition;
        float startTime = Time.time;

        while (SkillCancellationTokenSource != null &&
               SkillCancellationTokenSource.Token.IsCancellationRequested == false && Time.time - startTime < duration)
        {
            float t = Mathf.Clamp01((Time.time - startTime) / duration);
            float moveT = _attackMoveCurve.Evaluate(t);
            float angleT = Mathf.Clamp01(t * 4);
            
            this.RafflesiaWatch.SetPlusAngle(TargetOffsetAngle * angleT);

            this.RafflesiaBoss.HeadTransform.localPosition = Vector3.Lerp(startPos, targetLocalPos, moveT);

            if (SkillCancellationTokenSource == null)
            {
                StopSkill();
                return;
            }

            await UniTask.Yield(cancellationToken: SkillCancellationTokenSource.Token);
        }
        
        this.RafflesiaWatch.SetPlusAngle(TargetOffsetAngle);
        this.RafflesiaBoss.HeadTransform.localPosition = targetLocalPos;
    }

    /// <summary>
    /// Client-side retraction that matches Release on the server: a straight eased return to the
    /// origin, or the same S-shaped Bezier path on the last attack.
    /// </summary>
    private async UniTask HeadReleasePositionMove(float duration)
    {
        Vector3 startPos = this.RafflesiaBoss.HeadTransform.localPosition;
        float startTime = Time.time;

        while (SkillCancellationTokenSource != null &&
               SkillCancellationTokenSource.Token.IsCancellationRequested == false && Time.time - startTime < duration)
        {
            float t = Mathf.Clamp01((Time.time - startTime) / duration);
            float moveT = _attackEndMoveCurve.Evaluate(t);

            this.RafflesiaWatch.SetPlusAngle(TargetOffsetAngle * (1f - t));

            Vector3 targetPosition = Vector3.Lerp(startPos, Vector3.zero, moveT);


            if (IsLastAttack())
            {
                Vector3 startPoint = startPos;
                Vector3 endPoint = Vector3.zero;
                Vector3 offset = startPos.normalized;
                Vector3 rotationDirection = new Vector3(-offset.y, offset.x, 0f);

                // 1단계: 구체 생성
                Vector3 controlPoint1 = Vector3.Lerp(startPoint, endPoint, 0.3f) + rotationDirection * startPos.magnitude * 0.4f;
                Vector3 controlPoint2 = Vector3.Lerp(startPoint, endPoint, 0.7f) - rotationDirection * startPos.magnitude * 0.2f;

                _cachedStartPoint = transform.TransformPoint(startPoint);
                _cachedEndPoint = transform.TransformPoint(endPoint);
                _cachedControlPoint1 = transform.TransformPoint(controlPoint1);
                _cachedControlPoint2 = transform.TransformPoint(controlPoint2);

                float easedT = EaseInOutQuart(t);
                targetPosition = CalculateCubicBezier(startPoint, controlPoint1, controlPoint2, endPoint, easedT);
            }

            this.RafflesiaBoss.HeadTransform.localPosition = targetPosition;

            if (SkillCancellationTokenSource == null)
            {
                StopSkill();
                return;
            }
            await UniTask.Yield(cancellationToken: SkillCancellationTokenSource.Token);
        }

        this.RafflesiaWatch.SetPlusAngle(0f);
        this.RafflesiaBoss.HeadTransform.localPosition = Vector3.zero;
    }
    
    private float _targetOffsetAngle;

    /// <summary>
    /// Setting the property sends the value to clients; the RPC writes the backing field directly,
    /// so clients do not send it again.
    /// </summary>
    private float TargetOffsetAngle
    {
        get => _targetOffsetAngle;
        set
        {
            RpcApplyTargetOffsetAngle(value);
            _targetOffsetAngle = value;
        }
    }

    [ClientRpc]
    private void RpcApplyTargetOffsetAngle(float value)
    {
        if(NetworkServer.active) return;
        _targetOffsetAngle = value;
    }
    
    /// <summary>
    /// Signed degrees from the current watch angle to the target. The vertical part is divided by
    /// YRatio to undo floor foreshortening, and subtracting 90 makes straight up 0°. DeltaAngle
    /// gives the shortest turn: current 10 and target 350 give −20.
    /// </summary>
    private float GetDeltaAngle()
    {
        if (Target == null)
        {
            return 0;
        }
        
        // 목표 방향 계산
        Vector3 targetDir = (Target.transform.position - this.BossBase.CurrentEntity.transform.position);
            targetDir.z = 0;
            targetDir.y /= YRatio;
            targetDir.Normalize();

        // 현재 회전 각도
        float curRotation = this.RafflesiaWatch.CurAnimationAngle;
        // 목표 회전 각도
        float targetRotation = Mathf.Atan2(targetDir.y, targetDir.x) * Mathf.Rad2Deg - 90;

        return Mathf.DeltaAngle(curRotation, targetRotation);
    }

    // 찌르기 단계
    private async UniTask Bite(float speedMultiplier)
    {
        // Extends the head toward the target for bossMoveDuration, hitting everything near the
        // active attack points while it moves, and fires the bite effect once at attackDuration.
        // AttackedEntity is cleared per bite, so each entity is hit at most once per bite even
        // across several attack points.
        _currentState = CurrentState.Biting;
        _currentProgress = 0f;
        _currentMoveLocalOffset = Vector2.zero;
        
        // 상대적인 위치 설정
        Vector3 direction = LastSettingTargetPosition();
        
        // 이동 방향
        Vector3 moveDir = _moveOffset.normalized;
        Vector3 targetDir = direction.normalized;

        // 머리 새로운 방향 설정
        if (Vector3.Angle(moveDir, targetDir) > AngleLimit)
        {
            // Limits the reach to 30° from the head's rest direction; the sign of the cross
            // product's z picks the turn side, and the length is kept. Example: rest direction
            // right and target straight up makes the head reach 30° up from right.
            float angle = Vector3.Cross(moveDir, targetDir).z > 0 ? AngleLimit : -AngleLimit;
            direction = Quaternion.AngleAxis(
                angle,
                Vector3.forward) * moveDir * direction.magnitude;
        }
        
        // 보스 이동 좌표 설정
        Vector3 targetLocalPos = direction - _moveOffset;
        Vector3 headScale = this.RafflesiaBoss.HeadTransform.lossyScale;
        targetLocalPos.x /= headScale.y;
        targetLocalPos.y /= headScale.y;
        
        // 시간 설정
        float startTime = Time.time;
        // All three times scale inversely with the multiplier; for example, 80 stop frames at
        // speed 0.5 last 160/60 ≈ 2.67 s.
        float bossMoveDuration = FRAME_TIME * _biteAnimationFrame / speedMultiplier;
        float attackDuration = FRAME_TIME * _attackEffectFrame / speedMultiplier;
        float stopDuration = FRAME_TIME * _stopMoveFrame / speedMultiplier;

        // 공격 대상 초기화
        AttackedEntity.Clear();
        // 머리 이동
        
        bool hasAttacked = false;
        // Clients get the target pose and the stop time up front and run HeadBitePositionMove
        // locally.
        RpcBitePositionMove(targetLocalPos, stopDuration);
        RpcPlayBiteSound(IsLastAttack());

        // 이펙트 재생 및 공격 처리
        while ((SkillCancellationTokenSource != null) &&
               (SkillCancellationTokenSource.Token.IsCancellationRequested == false && Time.time - startTime < bossMoveDuration))
        {
            // 이펙트 재생
            if (hasAttacked == false && Time.time - startTime >= attackDuration)
            {
                // The effect spawns once, just ahead of the first active attack point along
                // Direction, and the SelfProtectCircleShot fires alongside it.
                Transform attackPoint = GetCurrentAttackPoints()[0];
                RpcCreateBiteEffect(attackPoint.position + (Vector3)Direction);
                this.RafflesiaBoss.SelfProtectCircleShot().Forget();
                
                hasAttacked = true;
            }
            
            // 이동 모션 중이면
            if (Time.time - startTime < stopDuration)
            {
                // Hit checks run only while the head is still moving.
                float t = Mathf.Clamp01((Time.time - startTime) / stopDuration);
                float headMoveT = this._attackMoveCurve.Evaluate(t);
                float angleT = Mathf.Clamp01(t * 4);
            
                this.RafflesiaWatch.SetPlusAngle(TargetOffsetAngle * angleT);
            
                _currentProgress = headMoveT;
                _currentMoveLocalOffset = Vector3.Lerp(Vector3.zero, targetLocalPos, headMoveT);
                this.RafflesiaBoss.HeadTransform.localPosition = _currentMoveLocalOffset;

                foreach (Transform attackPoint in GetCurrentAttackPoints())
                {
                    AttackPosition(attackPoint);
                }
            }
            // 이동이 끝났으면
            else
            {
                // Holds the final pose until bossMoveDuration ends.
                this.RafflesiaBoss.HeadTransform.localPosition = targetLocalPos;
            }

            // SkillCancellationTokenSource가 null이면 종료
            if (SkillCancellationTokenSource == null)
            {
                StopSkill();
                return;
            }

            await UniTask.Yield(cancellationToken: SkillCancellationTokenSource.Token);
        }

        this.RafflesiaWatch.SetPlusAngle(TargetOffsetAngle);
    }

    /// <summary>
    /// Entities within _biteAttackScale of the point are hit only if they lie in front of it along
    /// Direction (positive dot) and were not hit yet this bite. Items within _biteAttackScale / 2 +
    /// 1 (3 for scale 4) are skipped if already pushed this bite, owned by a player, push-immune or
    /// airborne. Other items are thrown 8 units straight away from the boss's position.
    /// </summary>
    private void AttackPosition(Transform attackTransform)
    {
        IReadOnlyList<Entity> entities = EntityManager.GetAttackTargetsInRange(
            this.Data.SkillAttackableType,
            _biteAttackScale,
            attackTransform.position,
            0.64f,
            true,
            false
        );

        foreach (Entity target in entities)
        {
            Vector3 directionFromBossToTarget = (target.transform.position - attackTransform.position).normalized;

            if (Vector2.Dot(Direction, directionFromBossToTarget) > 0 && AttackedEntity.Contains(target) == false)
            {
                AttackedEntity.Add(target);
                SpawnBiteEffect(target.CenterPos);
                AttackTarget(target);
            }
        }
   
        foreach (var item in ItemManager.GetItemsInRange(attackTransform.position, _biteAttackScale / 2f + 1))
        {
            // 이미 공격받은 아이템이면 넘어가기
            if (_attackedItem.Contains(item))
            {
                continue;
            }

            // 플레이어 아이템이면 넘어가기
            if (item.isPlayerItem)
            {
                continue;
            }
            
            // 밀리지 않는 아이템이면 넘어가기
            if (item.IgnorePush)
            {
                continue;
            }
            
            if (item.IsGrounded == false)
            {
                continue;
            }

            // Items that are also entities take damage once; they are marked hit only if
            // AttackTarget reports success, but the push happens either way.
            var entity = item.GetComponent<Entity>();
            if (entity != null)
            {
                if (AttackedEntity.Contains(entity))
                {
                    continue;
                }
                
                if (AttackTarget(entity))
                {
                    AttackedEntity.Add(entity);
                }
            }
            
            Vector3 pushDirection = (item.transform.position - this.BossBase.transform.position).normalized;
            item.ThrowToPoint(item.transform.position + pushDirection * 8f, 0.3f, 14f, true, 2f);
            _attackedItem.Add(item);

        }
    }
    
    /// <summary>
    /// Runs on every client and spawns the effect at each newly hit entity's centre.
    /// </summary>
    [ClientRpc]
    private void SpawnBiteEffect(Vector2 position)
    {
        EffectManager.Instance.CreateEffect(_biteEffectPrefab, position, Vector2.right);
    }

    // 기즈모 그리기
    private void OnDrawGizmos()
    {
        // Editor view: an ellipse per active attack point with the hit radius, flattened by
        // YRatio, plus the last release curve if it is cached.
        Gizmos.color = Color.red;
        foreach (var attackPoint in GetCurrentAttackPoints())
        {
            GizmosExtensions.DrawWireArc2(attackPoint.position, Vector3.one, 360f, _biteAttackScale, 20, YRatio);
        }

        if (this.RafflesiaBoss != null && this.RafflesiaBoss.HeadTransform != null)
        {
            DrawBezierControlPoints();
        }
    }
    
    /// <summary>
    /// Draws the endpoints, control points and control polygon of the cached curve; returns unless
    /// all four points are set.
    /// </summary>
    private void DrawBezierControlPoints()
    {
        if (!_cachedStartPoint.HasValue || !_cachedControlPoint1.HasValue ||
            !_cachedControlPoint2.HasValue || !_cachedEndPoint.HasValue)
            return;

        Vector3 p0 = _cachedStartPoint.Value;
        Vector3 p1 = _cachedControlPoint1.Value;
        Vector3 p2 = _cachedControlPoint2.Value;
        Vector3 p3 = _cachedEndPoint.Value;

        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(p0, 0.2f);
        Gizmos.DrawWireSphere(p3, 0.2f);

        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(p1, 0.15f);
        Gizmos.DrawWireSphere(p2, 0.15f);

        Gizmos.color = Color.gray;
        Gizmos.DrawLine(p0, p1);
        Gizmos.DrawLine(p1, p2);
        Gizmos.DrawLine(p2, p3);

        Gizmos.color = Color.white;
        Gizmos.DrawLine(p0, p1);
        Gizmos.DrawLine(p3, p2);
    }

    // 대기 단계
    private async UniTask Wait(float speedMultiplier)
    {
        // Holds the extended head, activates the seed closest to the head's world position, waits
        // out the wait time, then spawns the item if this bite qualifies.
        _currentState = CurrentState.Waiting;
        _currentProgress = 1f;
        _currentMoveLocalOffset = this.RafflesiaBoss.HeadTransform.localPosition;
        
        if (SkillCancellationTokenSource == null)
        {
            StopSkill();
            return;
        }
        
        this.RafflesiaBoss.ActivateClosestSeed(this.RafflesiaBoss.HeadTransform.position);
        
        await UniTask.WaitForSeconds(FRAME_TIME * _waitAnimationFrame / speedMultiplier, cancellationToken: SkillCancellationTokenSource.Token);
        
        if (ShouldSpawnItem())
        {
            this.RafflesiaBoss.SpawnItem();
            _isAlreadySpawnItem = true;
        }
    }
    
    /// <summary>
    /// Retracts the head outside the normal phases: it sends the current phase snapshot to clients,
    /// then retracts on this side with the caller's token source.
    /// </summary>
    public async UniTask StartGroggyReturn(CancellationTokenSource cancellationTokenSource)
    {
        RpcStartGroggyReturn(_currentProgress, _currentMoveLocalOffset, _currentState);
        await GroggyReturn(cancellationTokenSource);
    }
    
    /// <summary>
    /// Every receiver, including the host, stores the snapshot; only pure clients start their own
    /// retraction, each with a fresh token source.
    /// </summary>
    [ClientRpc]
    private void RpcStartGroggyReturn(float currentProgress, Vector3 currentMoveLocalOffset, CurrentState state)
    {
        _currentProgress = currentProgress;
        _currentMoveLocalOffset = currentMoveLocalOffset;
        _currentState = state;

        if (NetworkServer.active)
        {
            return;
        }

        GroggyReturn(new CancellationTokenSource()).Forget();
    }

    /// <summary>
    /// Duration scales with how far the head is out: release time 1 and progress 0.5 give 0.5 s,
    /// and zero progress still takes 0.1 s. GroggyReturnProgress starts at 1 − progress and eases
    /// up to 1 alongside the head.
    /// </summary>
    private async UniTask GroggyReturn(CancellationTokenSource cancellationTokenSource)
    {
        float startTime = Time.time;
        float startProgress = _currentProgress;

        float duration = Mathf.Max(_groggyReleaseTime * startProgress, 0.1f);
        this.BossAnimator.Animator.SetFloat(GroggyReturnProgressHash, 1f - startProgress);
        this.BossAnimator.Animator.SetBool(IsGroggyReturningHash, true);

        // 보스의 머리가 평소 상태로 복귀하는 애니메이션
        while (cancellationTokenSource != null &&
               !cancellationTokenSource.IsCancellationRequested && Time.time - startTime < duration)
        {
            float t = Mathf.Clamp01((Time.time - startTime) / duration);
            float easedT = _groggyReturnCurve.Evaluate(t);

            Vector3 targetPosition = Vector3.Lerp(_currentMoveLocalOffset, Vector3.zero, easedT);
            this.RafflesiaBoss.HeadTransform.localPosition = targetPosition;
            this.BossAnimator.Animator.SetFloat(GroggyReturnProgressHash, 1f - startProgress + startProgress * easedT);

            if (cancellationTokenSource != null)
                await UniTask.Yield(cancellationToken: cancellationTokenSource.Token);
        }

        // 완료 후 정확히 원래 위치로 설정
        this.RafflesiaBoss.HeadTransform.localPosition = Vector3.zero;
        this.BossAnimator.Animator.SetBool(IsGroggyReturningHash, false);
    }


    // 릴리즈 단계
    private async UniTask Release(float speedMultiplier)
    {
        // 릴리즈 상태 설정
        _currentState = CurrentState.Releasing;
        _currentProgress = 1f;
        
        // Retracts the head to the origin over the release time while the extra angle unwinds
        // linearly. _currentProgress falls from 1 to 0, so a groggy interruption resumes from the
        // real pose.
        float duration = FRAME_TIME * _releaseAnimationFrame / speedMultiplier;
        Vector3 startPos = this.RafflesiaBoss.HeadTransform.localPosition;
        float startTime = Time.time;

        RpcReleasePositionMove(duration);
        
        while (SkillCancellationTokenSource != null &&
               SkillCancellationTokenSource.Token.IsCancellationRequested == false && Time.time - startTime < duration)
        {
            float t = Mathf.Clamp01((Time.time - startTime) / duration);
            float moveT = _attackEndMoveCurve.Evaluate(t);

            this.RafflesiaWatch.SetPlusAngle(TargetOffsetAngle * (1f - t));

            Vector3 targetPosition = Vector3.Lerp(startPos, Vector3.zero, moveT);
            _currentProgress = 1f - moveT;
            
            
            // On the last attack the path is a cubic Bezier, eased with EaseInOutQuart, instead of
            // a straight line. Its first control point bulges 0.4 × reach to one side at 30% and
            // its second bulges 0.2 × reach to the other side at 70%. Example: start (4,0) gives
            // control points (2.8,1.6) and (1.2,−0.8).
            if (IsLastAttack())
            {
                Vector3 startPoint = startPos;
                Vector3 endPoint = Vector3.zero;
                Vector3 offset = startPos.normalized;
                Vector3 rotationDirection = new Vector3(-offset.y, offset.x, 0f);

                // 1단계: 구체 생성
                Vector3 controlPoint1 = Vector3.Lerp(startPoint, endPoint, 0.3f) + rotationDirection * startPos.magnitude * 0.4f;
                Vector3 controlPoint2 = Vector3.Lerp(startPoint, endPoint, 0.7f) - rotationDirection * startPos.magnitude * 0.2f;

                // World-space points are cached every frame only for the editor gizmo.
                _cachedStartPoint = transform.TransformPoint(startPoint);
                _cachedEndPoint = transform.TransformPoint(endPoint);
                _cachedControlPoint1 = transform.TransformPoint(controlPoint1);
                _cachedControlPoint2 = transform.TransformPoint(controlPoint2);
                
                float easedT = EaseInOutQuart(t);
                targetPosition = CalculateCubicBezier(startPoint, controlPoint1, controlPoint2, endPoint, easedT);
            }

            _currentMoveLocalOffset = targetPosition;
            this.RafflesiaBoss.HeadTransform.localPosition = targetPosition;
            
            if (SkillCancellationTokenSource == null)
            {
                StopSkill();
                return;
            }
            
            await UniTask.Yield(cancellationToken: SkillCancellationTokenSource.Token);
        }

        this.RafflesiaWatch.SetPlusAngle(0f);
        this.RafflesiaBoss.HeadTransform.localPosition = Vector3.zero;

    }

    /// <summary>
    /// Each client spawns the bite effect and shakes its own camera.
    /// </summary>
    [ClientRpc]
    private void RpcCreateBiteEffect(Vector3 position)
    {
        EffectManager.Instance.CreateEffect(_biteEffect.Value, (Vector2)position);
        MonoSingleton<ShakeCamera>.Instance.GoShake(2f, 0.5f);
    }

    // 유틸리티 메서드
    private List<Transform> GetCurrentAttackPoints()
    {
        // Builds a new list on every call holding only the attack points active in the hierarchy;
        // callers index it directly.
        var activePoints = new List<Transform>();
        foreach (var point in _biteAttackPoints)
        {
            if (point.gameObject.activeInHierarchy)
            {
                activePoints.Add(point);
            }
        }
        return activePoints;
    }

    public override void OnAttackEnd()
    {
    }

    /// <summary>
    /// True at most once per GoSkill: on the bite whose number equals the rolled drop count, or on
    /// the last bite, whichever comes first.
    /// </summary>
    bool ShouldSpawnItem()
    {
        if (_isAlreadySpawnItem)
        {
            return false;
        }
        
        return _repeatCount == _randomToothDropCount || IsLastAttack();
    }
    
    /// <summary>
    /// In random mode the bite is last when it is in the final cycle and at the final player index;
    /// for example, biteCycle 2 with 3 players means cycle 1, index 2. Otherwise it is last when
    /// _repeatCount equals _maxRepeatCount.
    /// </summary>
    private bool IsLastAttack()
    {
        if (_isRandomTarget)
        {
            bool isFinalCycle = _currentCycle >= biteCycle - 1;
            bool isFinalPlayer = _currentPlayerIndex >= _targetPlayers.Count - 1;
            return isFinalCycle && isFinalPlayer;
        }
        else
        {
            return _repeatCount == _maxRepeatCount;
        }
    }

    /// <summary>
    /// Bernstein form of a cubic Bezier: t 0 gives p0, t 1 gives p3, and t 0.5 weights the points
    /// 1/8, 3/8, 3/8 and 1/8.
    /// </summary>
    Vector3 CalculateCubicBezier(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        float u = 1f - t;
        float tt = t * t;
        float uu = u * u;
        float uuu = uu * u;
        float ttt = tt * t;
        return uuu * p0 + 3f * uu * t * p1 + 3f * u * tt * p2 + ttt * p3;
    }
    
    /// <summary>
    /// Quartic ease with a slow start and end; t 0.5 gives 0.5, and t 0.25 gives 8 × 0.0039 ≈
    /// 0.031.
    /// </summary>
    float EaseInOutQuart(float t)
    {
        return t < 0.5f ? 8 * t * t * t * t : 1f - Mathf.Pow(-2 * t + 2, 4) / 2;
    }

    /// <summary>
    /// Played at the tooth spawn point after a completed absorb.
    /// </summary>
    [ClientRpc]
    private void RpcPlayGroggyActivePopSound()
    {
        var soundData = new SoundData
        {
            SoundEnum = SoundEnum.Moldy_MaceActivePop,
            Volume = 1f,
            MinDistance = 6f,
            MaxDistance = 16f,
            Position = this.RafflesiaBoss.GetToothSpawnTransform().position,
            IsRandomPitch = false
        };
        SoundManager.Instance.PlaySound(soundData);
    }
    
    /// <summary>
    /// Chooses the rage variant when isRage is true; GoSkill passes _isRandomTarget.
    /// </summary>
    [ClientRpc]
    private void RpcPlayBiteStartSound(bool isRage)
    {
        var soundData = new SoundData
        {
            SoundEnum = isRage ? SoundEnum.Rafflesia_BiteStart_Rage : SoundEnum.Rafflesia_BiteStart,
            Volume = 1f,
            MinDistance = 1f,
            MaxDistance = 30,
            Position = this.RafflesiaBoss.transform.position,
            IsRandomPitch = false
        };
        SoundManager.Instance.PlaySound(soundData);
    }

    [ClientRpc]
    private void RpcPlayToothGetSound()
    {
        var soundData = new SoundData
        {
            SoundEnum = SoundEnum.Rafflesia_GetTooth,
            Volume = 1f,
            MinDistance = 30f,
            MaxDistance = 30f,
            Position = transform.position,
            IsRandomPitch = false
        };
        SoundManager.Instance.PlaySound(soundData);
    }
    
    /// <summary>
    /// Plays two sounds: one following the active head's move position with random pitch (the
    /// last-bite variant on the final bite), and a plain bite sound at the boss's position.
    /// </summary>
    [ClientRpc]
    private void RpcPlayBiteSound(bool isLast)
    {
        int index = _headObjects.FindIndex(head => head.activeInHierarchy);
        Transform followTransform = _headMovePositions[index];
        var headSoundData = new SoundData
        {
            SoundEnum = isLast ? SoundEnum.Rafflesia_LastBite : SoundEnum.Rafflesia_Bite,
            Volume = 1f,
            MinDistance = 1f,
            MaxDistance = 20f,
            Position = followTransform.position,
            IsFollowTarget = true,
            FollowTarget = followTransform,
            IsRandomPitch = true
        };
        var soundData = new SoundData
        {
            SoundEnum = SoundEnum.Rafflesia_Bite,
            Volume = 1f,
            MinDistance = 30f,
            MaxDistance = 30f,
            Position = this.RafflesiaBoss.transform.position,
            IsRandomPitch = false
        };
        SoundManager.Instance.PlaySound(headSoundData);
        SoundManager.Instance.PlaySound(soundData);
    }
}
