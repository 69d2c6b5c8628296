/*
 * Drives a computer-controlled player. Each Update runs UpdateBehavior first. There, tomb revival,
 * bullet and warning-range dodges, enemy and periodic rolls, ping following and ground-item
 * reactions can pre-empt a shuffled rotation of gathering, combat and growth behaviors. UpdateMove
 * then turns the DestinationTracker target or a set of wander waypoints into movement input.
 * CheckGlobalInterrupts rebuilds _currentDangerRepulsion each frame before UpdateMove blends it
 * with raycast obstacle avoidance, so that call order matters. Every roll path stamps
 * _lastRollTime, which enforces a two-second gap between dodges and schedules periodic rolls.
 */
using System;
using System.Collections.Generic;
using _Scripts.Data;
using AI.PlayerControllerState;
using Cysharp.Threading.Tasks;
using Data;
using EntityComponent;
using Manager;
using Mirror;
using Traits;
using UnityEngine;
using UnityEngine.AI;
using ZLinq;

public class AIPlayerController : BasePlayerController, IAIPlayerController
{
    // === 現在のビヘイビア ===
    private IAIBehavior _currentBehavior;
    /// <summary>
    /// Holds the three long-running behaviors in the random order fixed at construction. Only
    /// InitializeBehaviorPatterns adds to it and nothing removes entries, so _behaviorIndex modulo
    /// Count stays valid and exactly one CombatBehavior is always present.
    /// </summary>
    private readonly List<IAIBehavior> _behaviorPatterns = new();
    /// <summary>
    /// Points at the pattern to start next, not the current one. UpdateBehavior advances it right
    /// after reading, so with three patterns it cycles 0, 1, 2, 0.
    /// </summary>
    private int _behaviorIndex;

    // 公開プロパティ（デバッグUI用）
    public IAIBehavior CurrentBehavior => _currentBehavior;
    public IReadOnlyList<IAIBehavior> BehaviorPatterns => _behaviorPatterns;

    // === カスタムビヘイビア ===
    private readonly TombReviveBehavior _tombReviveBehavior = new(true);

    // === ランダム移動 ===
    private readonly Vector2[] _wanderWaypoints = new Vector2[4];
    private int _currentWaypointIndex;
    /// <summary>
    /// Sets how many of the four generated waypoints must be reached before wandering counts as
    /// done. It is 1 in combat or for aggressive behaviors, otherwise 1 to 4. Night or combat can
    /// shrink it during the walk.
    /// </summary>
    private int _targetWaypointCount = 4;
    /// <summary>
    /// Once set, this stays true and wandering input stays at zero until GenerateWanderWaypoints
    /// runs again for a new behavior or a bounds change.
    /// </summary>
    private bool _isWanderingFinished;

    // 割り込み判定用
    private bool _wasInterrupted;

    // ロール間隔
    private float _lastRollTime;
    /// <summary>
    /// Seconds that must pass since the last roll before a periodic roll. It starts at 7.5 and
    /// ExecuteRoll redraws it after every roll.
    /// </summary>
    private float _nextPeriodicRollInterval = 7.5f;
    /// <summary>
    /// Minimum seconds between dodge rolls triggered by bullets, warning ranges or nearby enemies.
    /// Periodic rolls and ExecuteRollToward don't check it.
    /// </summary>
    private const float MIN_ROLL_INTERVAL = 2f;

    // 弾判定定数
    private const float BULLET_DETECTION_RADIUS = 10f;
    /// <summary>
    /// A bullet predicted to reach the player's 1-unit collision circle within this time forces an
    /// immediate roll, cooldown permitting.
    /// </summary>
    private const float BULLET_IMMEDIATE_DANGER_TIME = 0.5f;
    /// <summary>
    /// A roll is triggered when the player is inside a warning range whose progress ratio is at or
    /// above this value. EvaluateWarningDirectionSafety also uses it as the lower bound of its
    /// milder late-progress penalty.
    /// </summary>
    private const float WARNING_ROLL_PROGRESS_THRESHOLD = 0.7f;

    // 戦闘モード判定
    private static bool IsCombatMode =>
        MonoSingleton<GameStateManager>.IsExist &&
        MonoSingleton<GameStateManager>.Instance.IsCombatMode.CurrentValue;

    // 世界境界判定定数
    private const float WORLD_BOUNDARY_PADDING = 2f;
    /// <summary>
    /// Inside this distance from the nearest world edge, AdjustSafetyForBoundary starts scoring
    /// directions. Multiplied by 1.25 (5 units), it is also the distance passed when picking
    /// non-aggressive wander waypoints.
    /// </summary>
    private const float BOUNDARY_AWARENESS_DISTANCE = 4f;

    // 障害物回避定数（OverlapCircleの代わりにRaycastを使用）
    private const float OBSTACLE_RAY_DISTANCE = 3f;
    /// <summary>
    /// Besides weighting the obstacle-normal push, this 1.5 serves two other purposes. It is the
    /// near-miss distance in bullet direction scoring. It is also the Range multiplier that makes a
    /// warning range count as dangerous before the player is inside it.
    /// </summary>
    private const float OBSTACLE_AVOIDANCE_STRENGTH = 1.5f;
    /// <summary>
    /// Reused hit buffer for the non-allocating raycast, so at most five hits are reported per
    /// cast.
    /// </summary>
    private readonly RaycastHit2D[] _obstacleHits = new RaycastHit2D[5];

    /// <summary>
    /// Shared filter for both the obstacle raycast and the waypoint overlap checks, so they agree
    /// on what is an obstacle. It ignores trigger colliders and matches only the layer bits in its
    /// mask.
    /// </summary>
    private static readonly ContactFilter2D ObstacleFilter = CreateObstacleFilter();

    // Debug: 回避方向の可視化
    private Vector2 _debugObstacleAvoidDir;
    private bool _debugHasObstacle;

    // Obstacle Slide: スライド方向の反転による振動を防止
    private Vector2 _cachedSlideDir;
    /// <summary>
    /// True while consecutive avoidance raycasts keep hitting something. Together with
    /// _cachedSlideDir, it keeps the slide side from flipping between frames.
    /// </summary>
    private bool _isAvoidingObstacle;

    // 弾・警告範囲からの回避ベクトル（移動時に合成）
    private Vector2 _currentDangerRepulsion = Vector2.zero;

    // Debug: 脅威の可視化用
    private Vector2 _debugBulletEscapePos; // デバッグ: 弾回避目標
    private Vector2 _debugWarningEscapePos; // デバッグ: 警告範囲回避目標
    private bool _debugHasBulletThreat; // デバッグ: 弾脅威あり
    private bool _debugHasWarningThreat; // デバッグ: 警告脅威あり

    /// <summary>
    /// Construction first switches off the NavMeshObstacle, then builds and shuffles the behaviors.
    /// After that it attaches the item-grounded, ping, pickup, world-bounds and combat-start
    /// handlers. No behavior is active until the first UpdateBehavior picks one.
    /// </summary>
    public AIPlayerController(PlayerController playerController) : base(playerController)
    {
        NavMeshObstacle.enabled = false;
        InitializeBehaviorPatterns();
        InitializeInterrupts(playerController);
        playerController.Player.Item.OnPickupEvent += OnPickupEvent;

        WorldBound.OnBoundsChanged += OnWorldBoundsChanged;
        GameEvent.Subscribe<InGameEvent.UnderworldEvent.OnCombatStartEvent>(OnCombatStart);
    }

    private void InitializeBehaviorPatterns()
    {
        // Random.value lies in [0, 1], so each flag is a coin flip, and a value above 0.5 makes
        // that behavior aggressive.
        bool isAggressiveGathering = UnityEngine.Random.value > 0.5f;
        bool isAggressiveCombat = UnityEngine.Random.value > 0.5f;

        // GrowthBehavior: 4種類から等確率で選択
        GrowthBehavior.GrowthType growthType;
        // One draw picks the growth type by quarter. For example, rand 0.6 is past 0.50 but below
        // 0.75, so it yields AggressivePlanned.
        float rand = UnityEngine.Random.value;
        if (rand < 0.25f)
        {
            growthType = GrowthBehavior.GrowthType.AggressiveRandom;
        }
        else if (rand < 0.50f)
        {
            growthType = GrowthBehavior.GrowthType.CautiousRandom;
        }
        else if (rand < 0.75f)
        {
            growthType = GrowthBehavior.GrowthType.AggressivePlanned;
        }
        else
        {
            growthType = GrowthBehavior.GrowthType.CautiousPlanned;
        }

        _behaviorPatterns.Add(new GatheringBehavior(isAggressiveGathering));
        _behaviorPatterns.Add(new CombatBehavior(isAggressiveCombat));
        _behaviorPatterns.Add(new GrowthBehavior(growthType));

        // ビヘイビアをシャッフルしてランダムに並び替え
        var random = new System.Random();
        var n = _behaviorPatterns.Count;
        while (n > 1)
        {
            n--;
            var k = random.Next(n + 1);
            (_behaviorPatterns[n], _behaviorPatterns[k]) = (_behaviorPatterns[k], _behaviorPatterns[n]);
        }

        _behaviorIndex = 0;
    }

    private void OnPickupEvent(object sender, ItemEventArgs e)
    {
    }

    private void OnWorldBoundsChanged()
    {
        // New bounds can leave old waypoints outside the world, so they are regenerated and the
        // walk restarts at index 0. The current behavior's aggression is used, or false when none
        // is active.
        GenerateWanderWaypoints(_currentBehavior?.IsAggressive ?? false);
    }

    /// <summary>
    /// 戦闘開始時に現在のビヘイビアを中断して CombatBehavior に切り替える
    /// </summary>
    private void OnCombatStart(InGameEvent.UnderworldEvent.OnCombatStartEvent _)
    {
        // Forcing completion makes the next UpdateBehavior exit this behavior and choose another.
        // While IsCombatMode is set, that selection loop skips ahead to the CombatBehavior. A
        // CombatBehavior already running is left alone.
        if (!(_currentBehavior is CombatBehavior))
        {
            ForceCompleteCurrentBehavior();
        }
    }


    public override void Dispose()
    {
        WorldBound.OnBoundsChanged -= OnWorldBoundsChanged;

        base.Dispose();
    }

    // 状態
    public PlayerController PlayerController => base.PlayerController;
    public DestinationTracker DestinationTracker => base.DestinationTracker;


    /// <summary>
    /// Set from outside this class. A non-enemy target suppresses the enemy-proximity roll, and any
    /// non-null target lowers the danger-repulsion cap in UpdateMove from 2.5 to 1.5.
    /// </summary>
    public LivingEntity CurrentTarget { get; set; }

    /// <summary>
    /// UpdateBehavior must run first, because it recomputes _currentDangerRepulsion and may set a
    /// destination that UpdateMove consumes in the same frame.
    /// </summary>
    public override void Update()
    {
        UpdateBehavior();
        UpdateMove();
    }

    private void UpdateBehavior()
    {
        // 割り込みチェック（死亡中・復活中は実行しない）
        if (CheckGlobalInterrupts())
        {
            // Returning here skips the pending interrupts and the current behavior's OnUpdate for
            // this frame. UpdateMove still runs afterwards.
            return;
        }

        // 予約済み割り込みアクションをビヘイビアに反映
        if (UpdateInterrupts())
        {
            // Ping following, a reactive-item step or a due throw to the king used this frame, so
            // the behavior does not tick.
            return;
        }

        // 割り込み復帰後のアンテナ色復元
        if (_wasInterrupted)
        {
            // This is reached only on a frame with no interrupt, so the antenna returns to the
            // behavior color on the first uninterrupted frame after SetAntennaInterrupt.
            _wasInterrupted = false;
            if (_currentBehavior != null)
            {
                UpdateAntennaColor(_currentBehavior);
            }
        }

        // ビヘイビアの開始・終了処理
        if (_currentBehavior == null || _currentBehavior.IsCompleted)
        {
            // OnExit runs for every completed behavior before the slot is cleared, including the
            // tomb-revive one.
            _currentBehavior?.OnExit();
            _currentBehavior = null;

            if (_behaviorPatterns.Count > 0)
            {
                // 戦闘開始中はCombatBehaviorを優先、なければ次のパターンへ
                int tries = 0;
                // Each pass takes the entry at _behaviorIndex and advances the index. Outside
                // combat one pass suffices. In combat mode the loop continues until it reaches
                // CombatBehavior or has tried every entry. Example with [Growth, Gathering,
                // Combat], index 0 and combat on: Growth and Gathering are passed over, Combat is
                // chosen, and the index wraps to 0.
                do
                {
                    _currentBehavior = _behaviorPatterns[_behaviorIndex];
                    _behaviorIndex = (_behaviorIndex + 1) % _behaviorPatterns.Count;
                    tries++;
                } while (IsCombatMode && _currentBehavior is not CombatBehavior && tries < _behaviorPatterns.Count);

                _currentBehavior.OnEnter(this);
                UpdateAntennaColor(_currentBehavior);

                // 新しいビヘイビア開始時にランダム移動の目標地点を設定
                GenerateWanderWaypoints(_currentBehavior.IsAggressive);
            }
        }

        // Runs on every frame that gets this far, including the frame a behavior starts, right
        // after its OnEnter.
        _currentBehavior?.OnUpdate();
    }

    private void GenerateWanderWaypoints(bool isAggressive)
    {
        _currentWaypointIndex = 0;
        _isWanderingFinished = false;
        bool isCombat = MonoSingleton<GameStateManager>.IsExist &&
                        MonoSingleton<GameStateManager>.Instance.IsCombatMode.CurrentValue;
        // Integer Random.Range excludes the upper bound, so a calm behavior outside combat needs 1
        // to 4 waypoints, while combat or aggression needs just one.
        _targetWaypointCount = (isCombat || isAggressive) ? 1 : UnityEngine.Random.Range(1, 5);

        var playerPos = (Vector2)PlayerController.Player.transform.position;
        // Non-aggressive waypoints are drawn with the player position and 5 (4 × 1.25) as the
        // distance argument. Aggressive ones are drawn from the whole world.
        float minWaypointDistance = isAggressive ? float.PositiveInfinity : BOUNDARY_AWARENESS_DISTANCE * 1.25f;

        // All four slots are always filled even when fewer are targeted, so the array length is
        // the hard stop in UpdateDefaultWanderingWander.
        for (int i = 0; i < 4; i++)
        {
            int retryCount = 5;
            Vector2 waypoint;
            do
            {
                // Each candidate is pulled 1 unit toward the world center, then rejected while it
                // sits on an obstacle or outside the bounds. After five attempts the last
                // candidate is kept regardless, and the wander loop skips such a waypoint when it
                // reaches it.
                waypoint = Vector2.MoveTowards(isAggressive
                        ? WorldBound.GetRandomPosition()
                        : WorldBound.GetRandomPosition(playerPos, minWaypointDistance),
                    WorldBound.Center, 1f);
                retryCount--;
            } while (retryCount > 0 &&
                     (Physics2D.OverlapPoint(waypoint, ObstacleFilter.layerMask) ||
                      !WorldBound.IsIn(waypoint)));

            _wanderWaypoints[i] = waypoint;
        }
    }

    private static ContactFilter2D CreateObstacleFilter()
    {
        return new ContactFilter2D
        {
            useTriggers = false,
            useLayerMask = true,
            layerMask = (1 << 27) | (1 << 28)
        };
    }

    #region 割り込み

    /// <summary>
    /// 外部からロールを指示する（PlayerMove.SetInputDirectionで方向設定後に呼ぶ）
    /// </summary>
    public void Roll()
    {
        // Uses whatever input direction is already set. Unlike ExecuteRoll, it leaves
        // _lastRollTime and the periodic interval untouched and applies no edge correction.
        PlayerController.PlayerRoll?.Roll();
    }

    /// <summary>
    /// 全ビヘイビア共通の割り込みチェック
    /// 弾回避・敵急接近・警告範囲を最優先で処理
    /// </summary>
    private bool CheckGlobalInterrupts()
    {
        // Reset every frame, before the dead and tomb-revive early exits, so no stale repulsion
        // reaches UpdateMove.
        _currentDangerRepulsion = Vector2.zero;
        _debugHasBulletThreat = false;
        _debugHasWarningThreat = false;

        var player = PlayerController.Player;
        // A dead player gets no interrupts, so the current behavior keeps ticking.
        if (player.IsDead) return false;
        // While the tomb-revive behavior runs, every dodge and roll check is suspended. It is
        // replaced only when it completes.
        if (_currentBehavior is TombReviveBehavior) return false;

        // 墓復活チェック: 全ビヘイビアに対して最優先で割り込み可能
        bool isNight = MonoSingleton<GameStateManager>.IsExist &&
                       MonoSingleton<GameStateManager>.Instance.IsNightTime.CurrentValue;
        // The tomb check outranks all threats. Switching abandons the current behavior without
        // advancing _behaviorIndex, so the rotation later resumes with the same next pattern.
        if (_currentBehavior is not TombReviveBehavior &&
            _tombReviveBehavior.CanInterrupt(player.transform.position, isNight))
        {
            _currentBehavior?.OnExit();
            _currentBehavior = _tombReviveBehavior;
            _currentBehavior.OnEnter(this);
            UpdateAntennaColor(_currentBehavior);
            return true;
        }

        var playerPos = (Vector2)player.transform.position;

        // 1. 弾・警告範囲の脅威を検出（回避ベクトルを記録し、必要なら即ロール）
        if (CheckBulletThreats(playerPos, player, out var bulletEscapePos, out bool bulletImmediate))
        {
            _debugHasBulletThreat = true;
            _debugBulletEscapePos = bulletEscapePos;
            var toBulletEscape = bulletEscapePos - playerPos;
            // Repulsion has magnitude 2 toward the escape point and is kept even when no roll
            // follows. A near-zero offset leaves it at zero.
            if (toBulletEscape.sqrMagnitude > 0.01f)
            {
                _currentDangerRepulsion = toBulletEscape.normalized * 2f;
            }

            // Rolls only for an imminent hit and only once two seconds have passed since the last
            // roll. Otherwise execution continues so the warning check still runs.
            if (bulletImmediate && Time.time - _lastRollTime >= MIN_ROLL_INTERVAL)
            {
                SetAntennaInterrupt();
                ExecuteRoll(
                    toBulletEscape.sqrMagnitude > 0.01f
                        ? toBulletEscape.normalized
                        : Vector2.right, playerPos);
                return true;
            }
        }

        // Evaluated after bullets, so when both threats exist the warning range's repulsion
        // replaces the bullet's.
        if (CheckWarningRangeThreats(playerPos, player, out var warningEscapePos, out bool warningShouldRoll))
        {
            _debugHasWarningThreat = true;
            _debugWarningEscapePos = warningEscapePos;
            var toWarningEscape = warningEscapePos - playerPos;
            if (toWarningEscape.sqrMagnitude > 0.01f)
            {
                _currentDangerRepulsion = toWarningEscape.normalized * 2f;
            }

            if (warningShouldRoll && Time.time - _lastRollTime >= MIN_ROLL_INTERVAL)
            {
                SetAntennaInterrupt();
                ExecuteRoll(
                    toWarningEscape.sqrMagnitude > 0.01f
                        ? toWarningEscape.normalized
                        : Vector2.right, playerPos);
                return true;
            }
        }

        // 2. 敵急接近
        if (CheckEnemyInvadeRoll(playerPos, player))
        {
            // CheckEnemyInvadeRoll has already rolled when it returns true.
            return true;
        }
        // Periodic rolls wait for the randomized interval. If the interval is due but the input's
        // squared length is 0.1 or less, no roll happens and the check repeats next frame.
        if (Time.time - _lastRollTime < _nextPeriodicRollInterval) return false;
        // 3.定期ランダムロール
        var inputDir = PlayerController.PlayerMove != null
            ? PlayerController.PlayerMove.InputDir
            : Vector2.zero;
        if (inputDir.sqrMagnitude <= 0.1f) return false;
        // A periodic roll keeps the current heading and, unlike threat rolls, does not switch the
        // antenna to the interrupt color.
        ExecuteRoll(inputDir.normalized, playerPos);
        return true;
    }

    /// <summary>
    /// 弾の脅威を検出
    /// </summary>
    private bool CheckBulletThreats(Vector2 playerPos, Player player,
        out Vector2 escapePos, out bool immediateRoll)
    {
        // These defaults mean no threat: the escape point is the current position and there is no
        // roll.
        escapePos = playerPos;
        immediateRoll = false;

        if (!BulletManager.IsExist) return false;

        // 最も危険な弾を探す
        Bullet dangerousBullet = null;
        // Only bullets passing IsBulletDangerous compete. The highest CalculateBulletDanger score
        // wins, and on a tie the earlier bullet stays.
        float highestDanger = float.MinValue;

        foreach (var bullet in BulletManager.Instance.Bullets)
        {
            if (!IsBulletDangerous(bullet, playerPos, player)) continue;

            float danger = CalculateBulletDanger(bullet, playerPos);
            if (danger <= highestDanger) continue;

            highestDanger = danger;
            dangerousBullet = bullet;
        }

        if (dangerousBullet == null) return false;

        // 直撃までの時間を計算
        float timeToCollision = PredictTimeToCollision(dangerousBullet, playerPos);

        // BULLET_IMMEDIATE_DANGER_TIME秒以内に当たる場合は即ロール
        immediateRoll = timeToCollision <= BULLET_IMMEDIATE_DANGER_TIME;

        // The escape point is scored against every active bullet. The chosen bullet only decides
        // whether to roll now.
        escapePos = CalculateBulletEscapePosition(playerPos);
        return true;
    }

    /// <summary>
    /// 弾が危険かどうか判定
    /// </summary>
    private bool IsBulletDangerous(Bullet bullet, Vector2 playerPos, Player player)
    {
        if (bullet == null || !bullet.gameObject.activeInHierarchy) return false;
        if (bullet.Speed < 0.1f) return false; // 停止弾は無視

        // 攻撃者が自分を攻撃できない弾は無視
        if (bullet.attackEvent?.attacker != null && !bullet.attackEvent.attacker.CanAttack(player)) return false;

        var bulletPos = (Vector2)bullet.transform.position;
        var sqrDistToPlayer = (playerPos - bulletPos).sqrMagnitude;

        // 距離が範囲外なら無視
        if (sqrDistToPlayer > 10f * 10f) return false;

        // 弾の方向
        var bulletDir = (Vector2)bullet.transform.right * bullet.Speed;

        // プレイヤーの方向
        var toPlayer = bulletPos - playerPos;

        // プレイヤーに向かっているか
        float dot = Vector2.Dot(bulletDir.normalized, -toPlayer.normalized);
        // A dot above 0.7 means the bullet's heading is within about 45.6 degrees of the line to
        // the player. Such a bullet counts only if it reaches the 1-unit circle within 1.5 time
        // units.
        bool isHeadingToPlayer = dot > 0.7f;

        if (isHeadingToPlayer)
            return PredictTimeToCollision(bullet, playerPos) <= 1.5f;

        // A bullet not aimed at the player still counts if it is a HomingMissile or ScrewBullet
        // closer than 7 units.
        return (bullet is HomingMissile or ScrewBullet) && Mathf.Sqrt(sqrDistToPlayer) < 7f;
    }

    /// <summary>
    /// 弾の危険度を計算（高いほど危険）
    /// </summary>
    private float CalculateBulletDanger(Bullet bullet, Vector2 playerPos)
    {
        // Example: a HomingMissile 2 units away at Speed 10 scores 10/2 = 5. Multiplying by (10/10
        // + 0.5) gives 7.5, and by 2.5 gives 18.75. A predicted hit at 0.25 then doubles it
        // (0.5/0.25) to 37.5. Distance is floored at 0.1 so the division stays finite.
        var bulletPos = (Vector2)bullet.transform.position;
        float distance = Vector2.Distance(playerPos, bulletPos);
        if (distance <= 0.1f) distance = 0.1f;

        // 距離が近いほど危険（10起点）
        float danger = 10f / distance;

        // 速度が速いほど危険
        danger *= (bullet.Speed / 10f + 0.5f);

        // 特定の弾タイプは特別扱い
        danger *= bullet switch
        {
            HomingMissile => 2.5f,
            EnemyBoomerang => 2.0f,
            ScrewBullet => 1.8f,
            _ => 1.0f
        };

        // 予測時間も考慮
        float timeToCollision = PredictTimeToCollision(bullet, playerPos);
        if (timeToCollision <= 0.5f && timeToCollision > 0f)
        {
            danger *= 0.5f / timeToCollision; // 時間が短いほど危険
        }

        return danger;
    }

    /// <summary>
    /// 弾がプレイヤーに命中するまでの予測時間を計算
    /// </summary>
    private float PredictTimeToCollision(Bullet bullet, Vector2 playerPos)
    {
        // Solves |relativePos + bulletDir·t|² = 1 as the quadratic a t² + b t + c = 0. Example: a
        // bullet 5 units away, flying straight at the player at Speed 10, gives a = 100, b = -100,
        // c = 24 and discriminant 400. The roots are 0.4 and 0.6, so 0.4 is returned. t is
        // measured so that transform.right × Speed is the displacement per unit of t.
        if (bullet == null) return float.MaxValue;

        const float playerRadius = 1f;
        var bulletPos = (Vector2)bullet.transform.position;
        var bulletDir = (Vector2)bullet.transform.right * bullet.Speed;

        // 相対位置ベクトル（プレイヤー→弾）
        var relativePos = bulletPos - playerPos;

        // 半径=プレイヤー半径の円と弾の直線軌道の交差を計算
        float a = Vector2.Dot(bulletDir, bulletDir);
        float b = 2f * Vector2.Dot(bulletDir, relativePos);
        float c = Vector2.Dot(relativePos, relativePos) - playerRadius * playerRadius;

        float discriminant = b * b - 4f * a * c;

        // A negative discriminant means the straight path misses the circle, and a == 0 means zero
        // velocity. Both return float.MaxValue, which every comparison here treats as no hit.
        if (discriminant < 0 || a == 0)
            return float.MaxValue;

        float sqrtDisc = Mathf.Sqrt(discriminant);
        float t1 = (-b - sqrtDisc) / (2f * a);
        float t2 = (-b + sqrtDisc) / (2f * a);

        // The smaller root is the entry time. If it is negative but the larger root is not, the
        // player is already inside the circle and the exit time is returned. Both roots negative
        // means the bullet has passed.
        if (t1 >= 0f)
            return t1;
        if (t2 >= 0f)
            return t2;

        return float.MaxValue;
    }

    /// <summary>
    /// 弾回避の逃げ位置を計算
    /// </summary>
    private Vector2 CalculateBulletEscapePosition(Vector2 playerPos)
    {
        float bestSafetyScore = float.MinValue;
        Vector2 bestDirection = Vector2.right;

        // 16方向でサンプリング
        for (int i = 0; i < 16; i++)
        {
            // Checks sixteen directions 22.5 degrees apart, starting at +x and turning
            // counter-clockwise. Only a strictly higher score replaces the current best.
            float angle = i * 22.5f * Mathf.Deg2Rad;
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

            float safetyScore = EvaluateBulletDirectionSafety(playerPos, direction);
            safetyScore = AdjustSafetyForBoundary(playerPos, direction, safetyScore);

            if (safetyScore > bestSafetyScore)
            {
                bestSafetyScore = safetyScore;
                bestDirection = direction;
            }
        }

        // 現在の移動入力方向も評価に含める
        if (PlayerController.PlayerMove != null)
        {
            var inputDir = PlayerController.PlayerMove.InputDir;
            if (inputDir.sqrMagnitude > 0.01f)
            {
                var normalizedInput = inputDir.normalized;
                float inputSafety = EvaluateBulletDirectionSafety(playerPos, normalizedInput);
                inputSafety = AdjustSafetyForBoundary(playerPos, normalizedInput, inputSafety);

                if (inputSafety > bestSafetyScore)
                {
                    bestDirection = normalizedInput;
                }
            }
        }

        // 半径4.5で候補を生成
        var candidateEscape = playerPos + bestDirection * 4.5f;

        // WorldBoundでクランプ
        if (!WorldBound.IsIn(candidateEscape, WORLD_BOUNDARY_PADDING))
        {
            // If the point 4.5 units out lies outside the bounds shrunk by 2, it is clamped onto
            // the bounds and then moved 2 units toward the world center.
            var clampedPos = WorldBound.Clamp(candidateEscape);
            var toCenter = (WorldBound.Center - clampedPos).normalized;
            candidateEscape = clampedPos + toCenter * 2f;
        }

        return candidateEscape;
    }

    /// <summary>
    /// 弾に対する移動方向の安全度を評価する
    /// </summary>
    private float EvaluateBulletDirectionSafety(Vector2 playerPos, Vector2 direction)
    {
        // Starts from a base of 10 and lets every active bullet shift the score. It is reached
        // only after CheckBulletThreats confirmed that BulletManager exists.
        float score = BULLET_DETECTION_RADIUS; // 基本スコア

        var bullets = BulletManager.Instance.Bullets;

        foreach (var bullet in bullets)
        {
            if (bullet == null || !bullet.gameObject.activeInHierarchy) continue;

            var bulletPos = (Vector2)bullet.transform.position;
            var bulletDir = (Vector2)bullet.transform.right * bullet.Speed;

            // 移動方向と弾軌道の交差をチェック
            var moveEndPos = playerPos + direction * 5f;
            // Samples a short window in tenths. The player moves linearly 5 units along direction
            // while the bullet moves bulletDir·t. Each sample closer than 1.5 subtracts 5 per unit
            // of shortfall, so a sample at distance 0.5 costs 5.
            for (float t = 0.1f; t <= 1f; t += 0.1f)
            {
                var bulletFuturePos = bulletPos + bulletDir * t;
                var playerFuturePos = Vector2.Lerp(playerPos, moveEndPos, t);

                float futureDist = Vector2.Distance(bulletFuturePos, playerFuturePos);
                if (futureDist < OBSTACLE_AVOIDANCE_STRENGTH)
                {
                    score -= (OBSTACLE_AVOIDANCE_STRENGTH - futureDist) * 5f;
                }
            }

            // 弾の接近方向との相対角度
            var toBullet = bulletPos - playerPos;
            // Moving away from a bullet (dot below -0.5, more than 120 degrees off) earns 4.
            // Moving toward it (dot above 0.7) costs 7. Anything in between changes nothing.
            var dotProduct = Vector2.Dot(direction.normalized, toBullet.normalized);

            if (dotProduct < -0.5f)
            {
                score += 4f; // 弾から離れる方向
            }
            else if (dotProduct > 0.7f)
            {
                score -= 7f; // 弾に向かう方向
            }

            // 直撃予測
            var predictedTime = PredictTimeToCollision(bullet, playerPos + direction * 2f);
            if (predictedTime < 1.5f)
            {
                score -= (1.5f - predictedTime) * 5f;
            }
        }

        return score;
    }

    /// <summary>
    /// 敵急接近チェック：攻撃範囲内にいる最も近い敵を検出し、離れる方向へロールする
    /// </summary>
    private bool CheckEnemyInvadeRoll(Vector2 playerPos, Player player)
    {
        // Shares the two-second roll cooldown with bullet and warning dodges, and needs
        // EntityManager to exist.
        if (Time.time - _lastRollTime < MIN_ROLL_INTERVAL) return false;
        if (!EntityManager.IsExist) return false;

        // ターゲットが敵以外なら回避しない
        if (CurrentTarget != null && !CurrentTarget.EntityType.HasAnyFlag(EntityType.Enemy))
        {
            return false;
        }

        // The threat range is the current weapon's attack range, or 2 with no weapon. It is
        // squared so distances compare without square roots. For example, with range 3 an enemy
        // counts when its squared distance is under 9.
        float weaponRange = player.WeaponHandler.CurrentWeapon?.Data.Stat.AttackRange ?? 2f;
        float attackRange = weaponRange * weaponRange;

        LivingEntity nearestThreat = null;
        // Seeding the search with the squared range means only enemies strictly inside range can
        // become the nearest threat.
        float nearestDistSq = attackRange;

        foreach (var living in EntityManager.Instance.LivingEntities)
        {
            if (living == null || !living.gameObject.activeInHierarchy || living.IsDead) continue;
            if (!living.EntityType.HasAnyFlag(EntityType.Enemy)) continue;
            if (!player.CanAttack(living)) continue;

            float distSq = ((Vector2)living.transform.position - playerPos).sqrMagnitude;
            if (distSq >= nearestDistSq) continue;

            nearestDistSq = distSq;
            nearestThreat = living;
        }

        if (nearestThreat == null) return false;

        var awayDir = (playerPos - (Vector2)nearestThreat.transform.position).normalized;
        // An enemy exactly on the player gives a zero direction, so +x is used instead.
        if (awayDir == Vector2.zero) awayDir = Vector2.right;
        // If a point 4 units away would lie outside the bounds shrunk by 2, the AI rolls toward
        // the enemy instead. ExecuteRoll may still bend that direction away from the edge.
        var escapeDir = WorldBound.IsIn(playerPos + awayDir * 4f, WORLD_BOUNDARY_PADDING) ? awayDir : -awayDir;

        SetAntennaInterrupt();
        ExecuteRoll(escapeDir, playerPos);
        return true;
    }

    /// <summary>
    /// 障害物回避: Raycastで移動方向に障害物を検出し、スライド/押し出しで回避
    /// OverlapCircleの代わりに方向ベクトルを返し、常時適用する
    /// </summary>
    private Vector2 CalculateObstacleAvoidance(Vector2 playerPos, Vector2 moveDir)
    {
        // The debug flag resets on each call. _isAvoidingObstacle is cleared on every early exit,
        // so the slide-side lock lasts only across consecutive frames that hit something.
        _debugHasObstacle = false;

        if (moveDir.sqrMagnitude < 0.01f)
        {
            _isAvoidingObstacle = false;
            return Vector2.zero;
        }

        var rayDir = moveDir.normalized;
        var myTransform = PlayerController.Player.transform;

        // 移動方向にRaycastで障害物を検出（複数ヒット対応）
        int hitCount = Physics2D.Raycast(playerPos, rayDir, ObstacleFilter, _obstacleHits, OBSTACLE_RAY_DISTANCE);
        if (hitCount <= 0)
        {
            _isAvoidingObstacle = false;
            return Vector2.zero;
        }

        // 自分の子オブジェクトを除外して最初の有効ヒットを取得
        RaycastHit2D hit = default;
        bool hasValidHit = false;
        for (int i = 0; i < hitCount; i++)
        {
            // Hits on colliders under the player's own transform are skipped. If those were the
            // only hits, there is no avoidance.
            if (!_obstacleHits[i].collider.transform.IsChildOf(myTransform))
            {
                hit = _obstacleHits[i];
                hasValidHit = true;
                break;
            }
        }

        if (!hasValidHit)
        {
            _isAvoidingObstacle = false;
            return Vector2.zero;
        }

        var obstacleNormal = hit.normal;
        float distance = hit.distance;
        // Closeness ranges over [0, 1]. A hit at 1.5 on the 3-unit ray gives 0.5, so the normal
        // push is 1.5 × 0.5 = 0.75. A hit at distance 0 gives the full 1.5.
        float proximity = 1f - distance / OBSTACLE_RAY_DISTANCE;

        // スライド方向: 障害物法線に対する接線成分
        var slideDir = rayDir - Vector2.Dot(rayDir, obstacleNormal) * obstacleNormal;
        // Removing the normal component leaves the tangent along the surface. A head-on ray leaves
        // almost nothing, so the normal rotated 90 degrees counter-clockwise is used instead.
        if (slideDir.sqrMagnitude > 0.001f)
        {
            slideDir.Normalize();
        }
        else
        {
            // 正面衝突の場合は法線に垂直な方向を使用
            slideDir = Vector2.Perpendicular(obstacleNormal);
        }

        // スライド方向の固定化: 回避中に逆方向へ切り替わってガクつくのを防止
        if (_isAvoidingObstacle && Vector2.Dot(_cachedSlideDir, slideDir) < 0f)
            slideDir = _cachedSlideDir;

        // Cached after the possible override, so a locked side persists for as long as obstacles
        // keep being hit.
        _cachedSlideDir = slideDir;
        _isAvoidingObstacle = true;

        // Adds the tangent and an outward push. Callers normalize the result, so only its
        // direction matters.
        var avoidanceDir = slideDir + obstacleNormal * (OBSTACLE_AVOIDANCE_STRENGTH * proximity);

        // デバッグ可視化用にキャッシュ
        _debugHasObstacle = true;
        _debugObstacleAvoidDir = avoidanceDir;

        return avoidanceDir;
    }

    /// <summary>
    /// 境界までの距離と方向に応じて安全度を調整
    /// </summary>
    private float AdjustSafetyForBoundary(Vector2 startPos, Vector2 direction, float currentScore)
    {
        // Scores use the nearest edge point. Within 4 units, heading toward the edge (dot above
        // 0.1) loses up to 10, and heading away (dot below -0.3) gains up to 5, both scaled by
        // closeness and |dot|. Example: 1 unit from the edge and heading straight at it, closeness
        // is 0.75, giving −7.5. The flat −15 for being within 2 units brings the total to −22.5.
        var edgePoint = WorldBound.FindClosestEdgePoint(startPos);
        float distToEdge = Vector2.Distance(startPos, edgePoint);
        var toEdgeDir = (edgePoint - startPos).normalized;

        // 境界方向への成分で判定（平行移動なら影響なし）
        float dot = Vector2.Dot(direction.normalized, toEdgeDir);

        if (distToEdge < BOUNDARY_AWARENESS_DISTANCE)
        {
            float proximity = 1f - distToEdge / BOUNDARY_AWARENESS_DISTANCE;

            if (dot > 0.1f)
            {
                // 境界に近づく移動
                currentScore -= 10f * proximity * Mathf.Abs(dot);
            }
            else if (dot < -0.3f)
            {
                // 境界から離れる移動
                currentScore += 5f * proximity * Mathf.Abs(dot);
            }
        }

        // 境界に向かって進むことを強く非推奨
        if (distToEdge < WORLD_BOUNDARY_PADDING && dot > 0f)
        {
            currentScore -= 15f;
        }

        return currentScore;
    }

    /// <summary>
    /// 警告範囲の脅威を検出
    /// </summary>
    private bool CheckWarningRangeThreats(Vector2 playerPos, Player player,
        out Vector2 escapePos, out bool shouldRoll)
    {
        // These defaults mean no threat. The manager null check below also guards the later
        // WarningRangeManager.Instance uses on this path.
        escapePos = playerPos;
        shouldRoll = false;

        if (WarningRangeManager.Instance == null) return false;

        // 最も危険な警告範囲を探す（距離 + 進行度の複合スコア）
        WarningRange dangerousWarning = null;
        // Candidates are ranges the player is inside or within 1.5 × Range of their center. The
        // highest distance-and-progress score wins.
        float highestDanger = float.MinValue;

        foreach (var warningRange in WarningRangeManager.Instance.ActiveWarningRanges)
        {
            if (!IsWarningRangeDangerous(warningRange, playerPos)) continue;

            float danger = CalculateWarningDanger(warningRange, playerPos);
            if (danger <= highestDanger) continue;

            highestDanger = danger;
            dangerousWarning = warningRange;
        }

        if (dangerousWarning == null) return false;

        // プレイヤーが範囲内ならロール判定
        var progressRatio = dangerousWarning.GetProgressRatio();
        // A roll is requested only when the player is inside the chosen range and its progress is
        // at least 0.7. A nearby or early range produces only repulsion.
        shouldRoll = dangerousWarning.IsPositionInRange(playerPos) &&
                     progressRatio >= WARNING_ROLL_PROGRESS_THRESHOLD;

        escapePos = CalculateWarningEscapePosition(playerPos);
        return true;
    }

    /// <summary>
    /// 警告範囲が危険かどうか判定
    /// </summary>
    private bool IsWarningRangeDangerous(WarningRange wr, Vector2 position)
    {
        var centerPos = (Vector2)wr.transform.position;
        // Example: with Range 3, a player 4 units from the center still counts, since 4 ≤ 3 × 1.5.
        var radius = wr.WarningRangeData.Range;

        // 範囲内にいる、または近づいているか（余裕を持たせて）
        return wr.IsPositionInRange(position) ||
               Vector2.Distance(position, centerPos) <= radius * OBSTACLE_AVOIDANCE_STRENGTH;
    }

    /// <summary>
    /// 警告範囲の危険度を計算
    /// </summary>
    private float CalculateWarningDanger(WarningRange wr, Vector2 position)
    {
        var centerPos = (Vector2)wr.transform.position;
        var distance = Vector2.Distance(position, centerPos);
        var progressRatio = wr.GetProgressRatio();

        // 距離が近いほど、進行度が高いほど危険
        return (1f / (distance + 0.1f)) * (progressRatio + 0.2f);
    }

    /// <summary>
    /// 警告範囲の逃げ位置を計算
    /// </summary>
    private Vector2 CalculateWarningEscapePosition(Vector2 playerPos)
    {
        float bestSafetyScore = float.MinValue;
        Vector2 bestDirection = Vector2.right;

        // 12方向でサンプリング（より粗めに）
        for (int i = 0; i < 12; i++)
        {
            // Uses twelve directions 30 degrees apart. Otherwise selection, input override and
            // boundary clamp match the bullet escape, but the candidate point is 6 units out.
            float angle = i * 30f * Mathf.Deg2Rad;
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

            float safetyScore = EvaluateWarningDirectionSafety(playerPos, direction);
            safetyScore = AdjustSafetyForBoundary(playerPos, direction, safetyScore);

            if (safetyScore > bestSafetyScore)
            {
                bestSafetyScore = safetyScore;
                bestDirection = direction;
            }
        }

        // 現在の移動入力方向も評価に含める
        if (PlayerController.PlayerMove != null)
        {
            var inputDir = PlayerController.PlayerMove.InputDir;
            if (inputDir.sqrMagnitude > 0.01f)
            {
                var normalizedInput = inputDir.normalized;
                float inputSafety = EvaluateWarningDirectionSafety(playerPos, normalizedInput);
                inputSafety = AdjustSafetyForBoundary(playerPos, normalizedInput, inputSafety);

                if (inputSafety > bestSafetyScore)
                {
                    bestDirection = normalizedInput;
                }
            }
        }

        // 半径6で候補を生成（警告範囲はより広く逃げる）
        var candidateEscape = playerPos + bestDirection * 6f;

        // WorldBoundでクランプ
        if (!WorldBound.IsIn(candidateEscape, WORLD_BOUNDARY_PADDING))
        {
            var clampedPos = WorldBound.Clamp(candidateEscape);
            var toCenter = (WorldBound.Center - clampedPos).normalized;
            candidateEscape = clampedPos + toCenter * 2f;
        }

        return candidateEscape;
    }

    /// <summary>
    /// 警告範囲に対する移動方向の安全度を評価する
    /// </summary>
    private float EvaluateWarningDirectionSafety(Vector2 playerPos, Vector2 direction)
    {
        // Starts from a base of 10 and applies every active warning range. A direction away from
        // the center (dot below -0.2) adds 3, and one toward it (above 0.5) subtracts 5. Being
        // within 1.5 × Range subtracts half the shortfall. Progress of 0.9 subtracts 5.4 and
        // progress of 0.8 subtracts 2.4. Within one escape search, only the two direction terms
        // and the boundary adjustment differ between candidates.
        float score = BULLET_DETECTION_RADIUS; // 基本スコア

        var warningRanges = WarningRangeManager.Instance.ActiveWarningRanges;

        foreach (var wr in warningRanges)
        {
            var centerPos = (Vector2)wr.transform.position;
            float radius = wr.WarningRangeData.Range;
            float progressRatio = wr.GetProgressRatio();

            // 警告範囲の中心から遠ざかる方向を優先
            var toCenter = centerPos - playerPos;
            float distToCenter = toCenter.magnitude;
            float awayDot = Vector2.Dot(direction.normalized, toCenter.normalized);

            if (awayDot < -0.2f)
            {
                score += 3f; // 回避方向
            }
            else if (awayDot > 0.5f)
            {
                score -= 5f; // 警告範囲に向かう方向
            }

            // 距離が近いほど危険
            if (distToCenter < radius * OBSTACLE_AVOIDANCE_STRENGTH)
            {
                score -= (radius * OBSTACLE_AVOIDANCE_STRENGTH - distToCenter) * 0.5f;
            }

            // 進行度が高いほど危険（爆発間近）
            if (progressRatio > 0.85f)
            {
                score -= progressRatio * 6f;
            }
            else if (progressRatio > WARNING_ROLL_PROGRESS_THRESHOLD)
            {
                score -= progressRatio * 3f;
            }
        }

        return score;
    }

    private void ExecuteRoll(Vector2 rollDirection, Vector2 playerPos)
    {
        // 境界付近なら境界から離れる方向を加える
        var edgePoint = WorldBound.FindClosestEdgePoint(playerPos);
        // Within 2 units of the nearest edge, the direction away from that edge is added to the
        // requested one and the sum is normalized. For example, rolling along an edge at (0, 1)
        // with away normal (1, 0) becomes about (0.71, 0.71).
        if (Vector2.Distance(playerPos, edgePoint) < WORLD_BOUNDARY_PADDING)
        {
            var awayNormal = (playerPos - edgePoint).normalized;
            rollDirection = (rollDirection + awayNormal).normalized;
        }

        // ロール間隔更新
        _lastRollTime = Time.time;
        // The next periodic roll comes after 5–10 seconds for an aggressive behavior, otherwise
        // after 10–20. With no current behavior, the calm range is used.
        _nextPeriodicRollInterval = _currentBehavior?.IsAggressive ?? false
            ? UnityEngine.Random.Range(5f, BULLET_DETECTION_RADIUS)
            : UnityEngine.Random.Range(BULLET_DETECTION_RADIUS, MIN_ROLL_INTERVAL * 10f);

        // ロール方向を設定して即座にロール
        PlayerController.PlayerMove.SetInputDirection(rollDirection);
        PlayerController.PlayerRoll.OnRollButtonDown();
    }

    /// <summary>
    /// 現在のアンテナビジュアルを取得
    /// </summary>
    private VisualAntenna GetAntenna()
    {
        // Returns null when the AI visual object is not a VisualAntenna, which both callers handle
        // with ?..
        return PlayerController.Player.PlayerObjectController.VisualController.GetVisualObject(VisualState.AI)
            as VisualAntenna;
    }

    /// <summary>
    /// 現在のビヘイビアに応じてアンテナ色を更新
    /// </summary>
    private void UpdateAntennaColor(IAIBehavior behavior)
    {
        GetAntenna()?.SetBehaviorColor(behavior);
    }

    /// <summary>
    /// 割り込み発生時のアンテナ色を設定（ビヘイビア切替時に元に戻る）
    /// </summary>
    private void SetAntennaInterrupt()
    {
        // The flag makes UpdateBehavior restore the behavior color on the next frame that passes
        // all interrupts.
        _wasInterrupted = true;
        GetAntenna()?.SetInterruptColor();
    }

    #endregion

    /// <summary>
    /// 外部から特定方向へのロール要求
    /// </summary>
    public void ExecuteRollToward(Vector2 direction)
    {
        // Goes through ExecuteRoll, so edge correction and timer updates apply, but the two-second
        // cooldown is not checked.
        var playerPos = (Vector2)PlayerController.Player.transform.position;
        ExecuteRoll(direction, playerPos);
    }

    /// <summary>
    /// 移動処理
    /// 1. DestinationTracker.DirectDestinationがあればそこへの方向ベクトルを取得
    /// 2. なければウェイポイントを巡回するランダム移動
    /// 3. すべてのケースでCalculateObstacleAvoidanceを使って回避処理する
    /// </summary>
    private void UpdateMove()
    {
        var playerController = PlayerController;

        // 目的地が設定されている場合
        if (DestinationTracker.HasDirectDestination && !DestinationTracker.IsStopped)
        {
            Vector2 playerPos = playerController.Player.transform.position;
            var toDestination = (Vector2)DestinationTracker.DirectDestination - playerPos;

            // Steers only when at least 0.1 away and the player state allows movement. Otherwise
            // it falls through to the escape-only branch.
            if (toDestination.magnitude >= 0.1f && playerController.Player.State.CanMove)
            {
                // 方向ベクトル取得 & 正規化
                Vector2 moveDir = toDestination.normalized;

                // 危険回避ベクトルを上限付きで合成（ターゲットがいる場合は弱める）
                float maxRepulsion = (CurrentTarget != null) ? 1.5f : 2.5f;
                var repulsion = _currentDangerRepulsion;
                if (repulsion.magnitude > maxRepulsion)
                {
                    repulsion = repulsion.normalized * maxRepulsion;
                }

                var avoidanceDir = CalculateObstacleAvoidance(playerPos, moveDir);
                // When the raycast found an obstacle, the avoidance direction replaces the
                // destination heading instead of adding to it.
                var finalDir = (avoidanceDir.sqrMagnitude > 0.01f ? avoidanceDir.normalized : moveDir) + repulsion;
                if (finalDir.sqrMagnitude > 1f)
                {
                    finalDir.Normalize();
                }

                playerController.PlayerMove.SetInputDirection(finalDir);
            }
            else
            {
                // 到着済み・移動不可: 危険回避ベクトル（_currentDangerRepulsion）で逃走
                Vector2 dangerDir = _currentDangerRepulsion.magnitude > 0.1f
                    ? _currentDangerRepulsion.normalized
                    : Vector2.zero;
                // Input is zero unless the danger repulsion is longer than 0.1.
                playerController.PlayerMove.SetInputDirection(dangerDir);
            }
        }
        else
        {
            // 目的地がない場合 - ランダムな場所へ移動
            UpdateDefaultWanderingWander();
        }
    }

    /// <summary>
    /// ランダムなウェイポイントを順に巡回する
    /// </summary>
    private void UpdateDefaultWanderingWander()
    {
        var playerController = PlayerController;
        // When movement is blocked, no input is written this frame.
        if (!playerController.Player.State.CanMove) return;

        // 移動方向（デフォルトは停止）
        var moveDir = Vector2.zero;
        var playerPos = (Vector2)playerController.Player.transform.position;

        // 全ウェイポイントを超えた場合
        if (_currentWaypointIndex >= _wanderWaypoints.Length)
        {
            // Running past the fourth waypoint ends wandering and forces the behavior to complete.
            _isWanderingFinished = true;
            ForceCompleteCurrentBehavior();
            return;
        }

        var targetPos = _wanderWaypoints[_currentWaypointIndex];

        // ウェイポイントが境界外・障害物内ならスキップ
        if (!WorldBound.IsIn(targetPos) || Physics2D.OverlapPoint(targetPos, ObstacleFilter.layerMask))
        {
            // A waypoint that is blocked or out of bounds is skipped. Skipping past the target
            // count also ends the behavior. Otherwise the next frame tries the next waypoint.
            _currentWaypointIndex++;
            if (_currentWaypointIndex >= _targetWaypointCount)
            {
                _isWanderingFinished = true;
                ForceCompleteCurrentBehavior();
            }

            return;
        }

        // ウェイポイントへ移動
        if (!_isWanderingFinished)
        {
            // ウェイポイント到達判定
            if (Vector2.Distance(playerPos, targetPos) < 1.5f)
            {
                _currentWaypointIndex++;
                // 戦闘中/夜はウェイポイント増やさず確実に終了（無限ループ防止）
                bool isNight = MonoSingleton<GameStateManager>.IsExist &&
                               MonoSingleton<GameStateManager>.Instance.IsNightTime.CurrentValue;
                bool isCombat = MonoSingleton<GameStateManager>.IsExist &&
                                MonoSingleton<GameStateManager>.Instance.IsCombatMode.CurrentValue;
                if ((isNight || isCombat) && _targetWaypointCount > 1)
                {
                    // At night or in combat, the target shrinks to the number of waypoints already
                    // reached, at least 1. Example: with target 3 and the index just raised to 1,
                    // clamp(1, 1, 3) = 1, and since 1 ≥ 1 the walk finishes now.
                    _targetWaypointCount = Mathf.Clamp(_currentWaypointIndex, 1, _targetWaypointCount);
                }

                if (_currentWaypointIndex >= _targetWaypointCount)
                {
                    _isWanderingFinished = true;
                    ForceCompleteCurrentBehavior();
                }
            }
            else
            {
                moveDir = (targetPos - playerPos).normalized;
            }
        }

        if (moveDir.sqrMagnitude > 0.01f)
        {
            // The look direction follows the heading only while actually walking to a waypoint.
            playerController.PlayerWatching.SetLookPos(moveDir);
        }

        // 障害物回避（移動方向の Raycast で障害物を検出し法線で逸らす）+ 危険回避ベクトル
        Vector2 obsAvoid = CalculateObstacleAvoidance(playerPos, moveDir);
        // Unlike the destination branch, repulsion is added here without a cap, with magnitude 2
        // when set. It can therefore outweigh the unit heading, and the sum is then limited to
        // length 1.
        Vector2 finalDir = ((obsAvoid.sqrMagnitude > 0.01f) ? obsAvoid.normalized : moveDir) + _currentDangerRepulsion;
        if (finalDir.sqrMagnitude > 1f)
        {
            finalDir.Normalize();
        }

        playerController.PlayerMove.SetInputDirection(finalDir);
    }

    /// <summary>
    /// 現在のビヘイビアを強制的に完了させる
    /// </summary>
    private void ForceCompleteCurrentBehavior()
    {
        // Only BaseAIBehavior subclasses can be forced. Any other IAIBehavior is left unchanged.
        if (_currentBehavior is BaseAIBehavior baseBehavior)
        {
            baseBehavior.ForceComplete();
        }
    }

    #region  ステート

    // 状態
    private IAIState _currentState;
    /// <summary>
    /// Keeps one instance per concrete state type, created on first use and reused afterwards.
    /// </summary>
    private readonly Dictionary<Type, IAIState> _states = new();


    /// <summary>
    /// ステートを切り替える（同じステートなら false）
    /// </summary>
    public bool TryChangeState<T>() where T : class, IAIState, new()
    {
        // Ensures the instance exists. Switching to the state already active returns false without
        // calling exit or enter.
        TryInitializeState<T>();

        var nextState = _states[typeof(T)];
        if (_currentState == nextState) return false;

        if (_currentState is IExit exit)
        {
            exit.OnExit();
        }

        _currentState = nextState;
        // The controller is assigned again on every switch, in addition to the assignment at
        // creation.
        _currentState.SetAIController(this);

        if (_currentState is IEnter enter)
        {
            enter.OnEnter();
        }

        return true;
    }


    /// <summary>
    /// 特定のステートを取得（デバッグ・UI用）
    /// </summary>
    public T GetState<T>() where T : class, IAIState, new()
    {
        TryInitializeState<T>();
        return _states[typeof(T)] as T;
    }

    private void TryInitializeState<T>() where T : class, IAIState, new()
    {
        // Creates each type lazily, calling new T() once per type, so GetState and TryChangeState
        // share the same instance.
        if (_states.ContainsKey(typeof(T))) return;
        _states[typeof(T)] = new T();
        _states[typeof(T)].SetAIController(this);
    }

    #endregion


    #region  ピング・地上アイテムへの反応

    /// <summary>
    /// 地上アイテム出現の反応状態
    /// Wait → Pickup → Act の順に遷移
    /// </summary>
    private enum ReactivePhase
    {
        /// <summary>落ち着き待機</summary>
        Wait,

        /// <summary>アイテムへ移動中</summary>
        MoveToItem,

        /// <summary>拾得</summary>
        Pickup,

        /// <summary>拾った後のアクション</summary>
        Act
    }

    /// <summary>
    /// The grounded item being reacted to. While it is non-null, new reactions are refused until
    /// ClearReactiveItem.
    /// </summary>
    private Item _reactiveItem;
    /// <summary>
    /// Decided at grounding time: a trait item with an unsolved preview is thrown to the king in
    /// the Act phase instead of being eaten.
    /// </summary>
    private bool _reactiveThrowToKing;
    /// <summary>
    /// Earliest time the Wait phase may advance, one second after grounding.
    /// </summary>
    private float _reactivePickupTime;
    private ReactivePhase _reactivePhase;
    /// <summary>
    /// Armed by OnBeforePickup. UpdateInterrupts throws the held item to the king once
    /// _pendingThrowTime passes.
    /// </summary>
    private bool _pendingThrowToKing;
    private float _pendingThrowTime;
    /// <summary>
    /// The player followed after a ping. It is cleared on that player's death, on arrival within 2
    /// units, or after 5 seconds.
    /// </summary>
    private Player _pingTarget;
    private float _pingTime;
    private const float PING_FOLLOW_DURATION = 5f;
    private const float PING_ARRIVE_DISTANCE = 2f;

    private void InitializeInterrupts(PlayerController playerController)
    {
        GameEvent.Subscribe<InGameEvent.Item.ItemGroundedEvent>(OnItemGrounded);

        SubscribePingEventAsync(playerController.destroyCancellationToken).Forget();
    }

    /// <summary>
    /// PingManager.Instance が利用可能になるまで待ってからPingイベントを購読する
    /// </summary>
    private async UniTaskVoid SubscribePingEventAsync(System.Threading.CancellationToken token)
    {
        // Polls until PingManager exists, then subscribes. Unsubscription is registered on the
        // same token, which is the PlayerController's destroy token.
        await UniTask.WaitUntil(() => PingManager.IsExist, cancellationToken: token);
        PingManager.Instance.OnPlayerPing += OnPlayerPing;

        token.Register(() =>
        {
            if (PingManager.IsExist) PingManager.Instance.OnPlayerPing -= OnPlayerPing;
        });
    }

    /// <summary>
    /// プレイヤーのピングイベントをハンドリング
    /// </summary>
    private void OnPlayerPing(Player pinger)
    {
        var myPlayer = PlayerController.Player;
        // Pings are ignored when there is no pinger, when it is this AI's own player, when it is
        // dead, or when it stands on the same spot.
        if (pinger == null || pinger == myPlayer || pinger.IsDead) return;

        var dirToPinger = (Vector2)(pinger.transform.position - myPlayer.transform.position);
        if (dirToPinger.sqrMagnitude < 0.01f) return;

        // Any in-progress eating of the held item is cancelled first.
        if (myPlayer.IsEating && myPlayer.ItemHolder.HoldingItem != null)
        {
            PlayerController.PlayerEat.CancelEat(myPlayer.ItemHolder.HoldingItem);
        }

        // Rolls toward the pinger without the two-second cooldown and advances the current
        // behavior's action. UpdateInterrupts then follows the pinger for up to 5 seconds.
        ExecuteRollToward(dirToPinger.normalized);

        (_currentBehavior as BaseAIBehavior)?.AdvanceAction();

        _pingTarget = pinger;
        _pingTime = Time.time;

        DestinationTracker.SetDestination(pinger.transform.position);
    }

    private void OnItemGrounded(InGameEvent.Item.ItemGroundedEvent e)
    {
        // Reactions run only where NetworkServer.active is true.
        if (!NetworkServer.active) return;

        var item = e.Item;
        if (item == null || !item.IsCanPickUp) return;
        // Items with this id never trigger a reaction.
        if (item.Data.Id == "Item_PiggyBank") return;

        var player = PlayerController.Player;
        if (player.IsDead) return;

        // Only one reaction runs at a time, and later items are ignored until the current one is
        // cleared.
        if (_reactiveItem != null) return;

        var prevHolder = item.PrevHolder;
        if (prevHolder == null) return;

        var thrower = prevHolder.CurrentEntity as Player;
        if (thrower == null) return;
        // Only items last held by a non-AI player and landing within 1.8 units trigger the
        // reaction.
        if (thrower.PlayerController.PlayerType == PlayerType.AI) return;

        float dist = Vector2.Distance(player.transform.position, item.transform.position);
        if (dist > 1.8f) return;

        _reactiveItem = item;
        _reactiveThrowToKing = item.IsHaveTrait && !item.IsTraitPreviewSolved;
        _reactivePickupTime = Time.time + 1f;
        _reactivePhase = ReactivePhase.Wait;
    }

    /// <summary>
    /// Given an item with a trait whose preview is unsolved, this arms a throw of the held item to
    /// the king one second later.
    /// </summary>
    public void OnBeforePickup(Item item)
    {
        if (item.IsHaveTrait && !item.IsTraitPreviewSolved)
        {
            _pendingThrowToKing = true;
            _pendingThrowTime = Time.time + 1f;
        }
    }

    private bool UpdateInterrupts()
    {
        // Ping following comes before item reactions and pending throws. It returns true on every
        // frame it still steers toward the pinger.
        if (_pingTarget != null)
        {
            if (_pingTarget.IsDead || Time.time - _pingTime > PING_FOLLOW_DURATION)
            {
                _pingTarget = null;
            }
            else
            {
                float distToPingTarget = Vector2.Distance(
                    (Vector2)PlayerController.Player.transform.position,
                    (Vector2)_pingTarget.transform.position
                );

                if (distToPingTarget < PING_ARRIVE_DISTANCE)
                {
                    _pingTarget = null;
                }
                else
                {
                    // The destination is refreshed every frame so the AI tracks a moving pinger.
                    DestinationTracker.SetDestination(_pingTarget.transform.position);
                    return true;
                }
            }
        }

        if (HandleReactiveItem()) return true;

        if (_pendingThrowToKing)
        {
            // If the item is no longer held before the delay ends, the throw is cancelled.
            if (!PlayerController.Player.ItemHolder.IsHoldingItem)
            {
                _pendingThrowToKing = false;
            }
            else if (Time.time >= _pendingThrowTime)
            {
                _pendingThrowToKing = false;

                var king = FindKingPlayer();
                if (king != null)
                {
                    if (_currentBehavior is BaseAIBehavior baseBehaviorPending)
                    {
                        var throwAction = new ThrowToPlayerAction();
                        throwAction.SetAIController(this);
                        throwAction.Initialize(king);
                        baseBehaviorPending.InterruptWithAction(throwAction);
                    }
                }

                // Returns true even when no king is found or the behavior can't take actions, so
                // that frame's behavior update is skipped anyway.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// ピング追従を解除し、現在のビヘイビアのアクションを進める
    /// </summary>
    private void InterruptCurrentBehaviorForReactive()
    {
        _pingTarget = null;
        (_currentBehavior as BaseAIBehavior)?.AdvanceAction();
    }

    /// <summary>
    /// キングプレイヤーを検索
    /// </summary>
    private Player FindKingPlayer()
    {
        foreach (var playerObj in PlayerManager.Players)
        {
            // Returns the first king other than this AI in PlayerManager order, or null if there
            // is none.
            if (playerObj == null || playerObj.Player == null) continue;
            if (playerObj.Player.IsKing && playerObj.Player != PlayerController.Player)
                return playerObj.Player;
        }

        return null;
    }

    /// <summary>
    /// 反応対象アイテムをリセット
    /// </summary>
    private void ClearReactiveItem()
    {
        _reactiveItem = null;
    }


    /// <summary>
    /// 反応待機中のアイテム処理。
    /// 戻り値 true = このフレームは反応処理でブロックする、false = 通常行動へ流す
    /// </summary>
    private bool HandleReactiveItem()
    {
        if (_reactiveItem == null) return false;

        var player = PlayerController.Player;

        // A deactivated item cancels the reaction in any phase.
        if (!_reactiveItem.gameObject.activeInHierarchy)
        {
            ClearReactiveItem();
            return false;
        }

        switch (_reactivePhase)
        {
            case ReactivePhase.Wait:
                // The reaction is abandoned as soon as the item is no longer pickable or leaves
                // the ground.
                if (!_reactiveItem.IsCanPickUp || !_reactiveItem.IsGrounded)
                {
                    ClearReactiveItem();
                    return false;
                }

                float waitDist = Vector2.Distance(
                    (Vector2)player.transform.position,
                    (Vector2)_reactiveItem.transform.position
                );

                // Walks onto the item until within 0.5 units, then clears the path and waits in
                // place.
                if (waitDist > 0.5f)
                {
                    DestinationTracker.SetDestination(_reactiveItem.transform.position);
                }
                else
                {
                    DestinationTracker.ResetPath();
                }

                // 待機時間経過チェック（最低1秒、それまではこのフレームでブロック）
                if (Time.time < _reactivePickupTime) return true;

                // After the wait, any eating is cancelled and a held item is dropped, except in
                // the Production state, so the pickup on the next frame has free hands.
                if (player.IsEating && player.ItemHolder.HoldingItem != null)
                {
                    PlayerController.PlayerEat.CancelEat(player.ItemHolder.HoldingItem);
                }

                if (player.ItemHolder.IsHoldingItem && !player.State.HasState(PlayerState.Production))
                {
                    player.ItemHolderController.Drop();
                }

                // Clears ping following and advances the behavior's action before the Pickup phase
                // runs on the next frame.
                InterruptCurrentBehaviorForReactive();
                _reactivePhase = ReactivePhase.Pickup;
                return true;

            case ReactivePhase.MoveToItem:
                if (!_reactiveItem.IsCanPickUp || !_reactiveItem.IsGrounded)
                {
                    ClearReactiveItem();
                    return false;
                }

                float dist = Vector2.Distance(
                    (Vector2)player.transform.position,
                    (Vector2)_reactiveItem.transform.position
                );

                // Once within 1.8 units, the next frame performs the pickup.
                if (dist <= 1.8f)
                {
                    _reactivePhase = ReactivePhase.Pickup;
                    return true;
                }

                DestinationTracker.SetDestination(_reactiveItem.transform.position);

                return true;

            case ReactivePhase.Pickup:
                if (!_reactiveItem.IsCanPickUp || !_reactiveItem.IsGrounded)
                {
                    ClearReactiveItem();
                    return false;
                }

                // Requests the pickup. On the next frame, Act checks whether anything is actually
                // held.
                PlayerController.PlayerItemHolderController.PickupItem(_reactiveItem);
                _reactivePhase = ReactivePhase.Act;
                return true;

            case ReactivePhase.Act:
                if (!player.ItemHolder.IsHoldingItem)
                {
                    ClearReactiveItem();
                    return false;
                }

                // With no king, or no BaseAIBehavior to take the action, the throw is skipped and
                // the reaction still ends below.
                if (_reactiveThrowToKing)
                {
                    var king = FindKingPlayer();
                    if (king != null)
                    {
                        if (_currentBehavior is BaseAIBehavior baseBehavior)
                        {
                            var throwAction = new ThrowToPlayerAction();
                            throwAction.SetAIController(this);
                            throwAction.Initialize(king);
                            baseBehavior.InterruptWithAction(throwAction);
                        }
                    }
                }
                else
                {
                    var item = player.ItemHolder.HoldingItem;

                    // Resources and traitless weapons are kept in hand with no further action.
                    if (FlagExtensionsGenerated.HasAnyFlag(item.Type, Data.ItemType.Resource))
                    {
                        ClearReactiveItem();
                        return true;
                    }

                    // 特性のない武器は食べない
                    if (!item.IsHaveTrait && FlagExtensionsGenerated.HasAnyFlag(item.Type, Data.ItemType.Weapon))
                    {
                        ClearReactiveItem();
                        return true;
                    }

                    bool shouldEat = true;
                    // 特性枠が埋まっている場合は進化可能な特性があるときのみ食べる
                    if (item.IsHaveTrait && player.TraitHolder.IsFull)
                    {
                        // Scans the item's trait initializers, skipping null ones, for any trait
                        // that the full holder can evolve with.
                        bool hasValidBlueprint = false;
                        foreach (var initializer in item.TraitInitializers)
                        {
                            if (initializer?.Trait != null && player.TraitHolder.IsCanEvolution(initializer.Trait.Data))
                            {
                                hasValidBlueprint = true;
                                break;
                            }
                        }

                        if (!hasValidBlueprint)
                        {
                            shouldEat = false;
                        }
                    }

                    if (shouldEat)
                    {
                        // Eating is queued as an interrupting EatAction on the current behavior
                        // rather than started here.
                        if (_currentBehavior is BaseAIBehavior baseBehavior)
                        {
                            var eatAction = new EatAction();
                            eatAction.SetAIController(this);
                            baseBehavior.InterruptWithAction(eatAction);
                        }
                    }
                }

                // Every Act outcome ends the reaction, freeing the slot for the next grounded
                // item.
                ClearReactiveItem();
                return true;

            default:
                ClearReactiveItem();
                return false;
        }
    }

    #endregion


    #region 　Gizmos

    public override void OnDrawGizmos()
    {
    }

    #endregion
}
