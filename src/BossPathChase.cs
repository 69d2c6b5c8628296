/*
 * Moves a boss on the server in two modes. SetPresetMove picks a random bezier path from
 * RunPathCollector, and ChaseUpdate walks the boss in a straight line to the path's closest point.
 * It then follows the path by time at MoveSpeed until PresetTime runs out and raises
 * OnPresetPathEnd. With no path, or once blocked movement drops one, the boss moves toward a point
 * two units along a heading that UpdateDirectionRotation turns every frame, reversing the turn
 * periodically and swinging toward a target more than 90° off. IsProtectMode swaps the speed and
 * duration pair and rescales path progress so the position stays continuous.
 */
using System;
using UnityEngine;
using Mirror;
using Cysharp.Threading.Tasks;
using DG.Tweening;

public class BossPathChase : BossMove
{
    /// <summary>
    /// Distance from the target to the boss's center above which chase movement runs; at or inside
    /// it the boss stops. This is separate from ChaseRange, which reads BossBase.ChaseRange and
    /// feeds the selected gizmo here.
    /// </summary>
    [SerializeField] private float _chaseRange = 1f;
    /// <summary>
    /// Normal-mode path speed, and the seconds a path is followed once the entry point is reached;
    /// protect mode uses the two Protect fields below instead.
    /// </summary>
    [HideInInspector] public float PresetMoveSpeed = 1f;
    [HideInInspector] public float PresetDuration = 1f;
    /// <summary>
    /// Divisor for PresetProgress while no path is active, timed from StartChase; zero or less
    /// makes that progress 0.
    /// </summary>
    [HideInInspector] public float ChaseDuration;
    [HideInInspector] public float ProtectPresetMoveSpeed = 1f;
    [HideInInspector] public float ProtectPresetDuration = 1f;

    /// <summary>
    /// Non-null means preset path mode; ChaseUpdate clears it when the duration ends or movement is
    /// blocked.
    /// </summary>
    private WeightedBezierPathBehaviour _currentRunPath;
    private bool _isProtectMode = false;

    // 위치 기반 방향성 이동을 위한 새로운 필드들
    [SerializeField] private float _rotationSpeed = 90f; // 초당 회전 각도
    [SerializeField] private float _directionChangeInterval = 2f; // 방향 변경 간격 (초)
    
    /// <summary>
    /// Heading for chase movement, rebuilt from _currentAngle every server frame.
    /// </summary>
    private Vector2 _currentMoveDirection = Vector2.right;
    /// <summary>
    /// True turns with +1, increasing _currentAngle; flipped every _directionChangeInterval
    /// seconds.
    /// </summary>
    private bool _rotateClockwise = true;
    private float _lastDirectionChangeTime;
    private float _currentAngle = 0f; // 현재 이동 방향의 각도
    
    public RunPathCollector RunPathCollector;

    private float MoveSpeed => IsProtectMode ? ProtectPresetMoveSpeed : PresetMoveSpeed;

    private float PresetTime => IsProtectMode ? ProtectPresetDuration : PresetDuration;
    /// <summary>
    /// Set on chase frames that move and cleared when a stop is issued.
    /// </summary>
    private bool _prevIsMove;
    public bool IsPresetMove => _currentRunPath != null;


    [HideInInspector]
    public bool IsProtectMode
    {
        get => _isProtectMode;
        set
        {
            // Setting the same value does nothing. On a change while approaching, the entry offset
            // is scaled by old over new speed so it keeps the same distance: 4 s at speed 5
            // becomes 2 s at speed 10.
            if (_isProtectMode != value)
            {
                // Captured before the flag flips so the old speed can still be read.
                var prevMoveSpeed = _isProtectMode ? ProtectPresetMoveSpeed : PresetMoveSpeed;
                _isProtectMode = value;
                // A _startTime of zero or below means the boss is still walking to the path's
                // entry point, so only the entry point's progress time is rescaled to the new speed.
                if(_currentRunPath != null && _startTime > 0)
                {
                    // Finds the current path position at the old speed, projects it back to a path
                    // time, and converts that to seconds at the new speed; closest time 0.5 on a
                    // 20-unit path at speed 4 gives 2.5 s.
                    var nowTs = Time.time - _startTime;
                    var pos = _currentRunPath.GetPositionAtSpeedAndTime(prevMoveSpeed, _closestProgressTime + nowTs);

                    var nowTime = _currentRunPath.GetClosestTimeToPosition(pos);
                    var totalLength = _currentRunPath.GetTotalLength();
                    
                    _closestProgressTime = nowTime * totalLength /  MoveSpeed;
                    
                    // Restarting the clock makes the new offset the base for later frames, and it
                    // also restarts the PresetTime countdown.
                    _startTime = Time.time;
                }
                else if (_currentRunPath != null)
                    _closestProgressTime = _closestProgressTime * prevMoveSpeed / MoveSpeed;
            }
        }
        
    }

    /// <summary>
    /// Fraction 0..1 of the time since _startTime, measured against PresetTime on a path and
    /// ChaseDuration otherwise. A negative _startTime (approaching, or after a path ends) gives 0,
    /// and the !(x &gt; 0) tests also return 0 for NaN.
    /// </summary>
    public float PresetProgress
    {
        get
        {
            if (_startTime < 0)
                return 0;

            if (_currentRunPath == null)
            {
                if (!(ChaseDuration > 0))
                    return 0;

                return Mathf.Clamp01((Time.time - _startTime) / ChaseDuration);
            }
            else
            {
                if (!(PresetTime > 0))
                    return 0;

                return Mathf.Clamp01((Time.time - _startTime) / PresetTime);
            }
        }
    }

    /// <summary>
    /// Null when no collector is assigned, which SetPresetMove treats as no path.
    /// </summary>
    public WeightedBezierPathBehaviour GetRandomRunPath()
    {
        if (RunPathCollector == null)
            return null;

        return RunPathCollector.GetRandomPathBehaviour();
    }

    /// <summary>
    /// Straight-line distance from the target to the boss, or 20 with no target, whether or not a
    /// path is active.
    /// </summary>
    public float AStarPathDistance
    {
        get
        {
            if (_currentRunPath != null)
            {
                if (SearchTarget.TargetEntity == null)
                    return 20;

                return Vector2.Distance(SearchTarget.TargetEntity.transform.position, BossBase.transform.position);
            }
            else
            {
                if (SearchTarget.TargetEntity == null)
                    return 20;

                return Vector2.Distance(SearchTarget.TargetEntity.transform.position, BossBase.transform.position);
            }
        }
    }


    protected override float ChaseRange => BossBase.ChaseRange;

    // 방향성 이동을 위한 공개 프로퍼티
    public Vector2 Direction
    {
        // Path heading while on a path, otherwise the rotating chase heading; a zero vector stays
        // zero after normalizing.
        get
        {
            if (_currentRunPath != null)
                return _pathDirection.normalized;
            return _currentMoveDirection.normalized;
        }
    }

    /// <summary>
    /// With no collector nothing updates, so OnDespawned clearing it halts movement until a new one
    /// is assigned.
    /// </summary>
    protected override void OnUpdate()
    {
        if (RunPathCollector == null)
            return;

        ChaseUpdate();

        // 방향성 이동 업데이트
        UpdateDirectionRotation();
    }

    /// <summary>
    /// Starts the ChaseDuration clock for PresetProgress and leaves path mode without raising
    /// OnPresetPathEnd.
    /// </summary>
    public void StartChase()
    {
        _startTime = Time.time;
        _currentRunPath = null;
    }

    protected override void Start()
    {
        base.Start();
        // 방향성 이동을 위한 초기화
        InitializeDirectionalMovement();
    }

    /// <summary>
    /// Only _pathDirection changes here. _currentMoveDirection follows on the next
    /// UpdateDirectionRotation, which rebuilds it from _currentAngle and wraps the -180..180 result
    /// of Atan2 into 0..360.
    /// </summary>
    public void SetCurrentMoveDirection(Vector2 direction)
    {
        _pathDirection = direction.normalized;
        _currentAngle = Mathf.Atan2(_pathDirection.y, _pathDirection.x) * 57.29578f; // Rad2Deg
    }

    /// <summary>
    /// 방향성 이동 시스템 초기화
    /// </summary>
    private void InitializeDirectionalMovement()
    {
        // 랜덤한 초기 방향 설정 (0-360도)
        _currentAngle = UnityEngine.Random.Range(0f, 360f);
        _currentMoveDirection = new Vector2(
            Mathf.Cos(_currentAngle * Mathf.Deg2Rad), 
            Mathf.Sin(_currentAngle * Mathf.Deg2Rad)
        );
        _lastDirectionChangeTime = Time.time;
        _rotateClockwise = UnityEngine.Random.Range(0, 2) == 0;
    }

    public override void StopMove()
    {
        base.StopMove();
        // Holding the destination at the current position keeps the rigidbody mover from carrying
        // on to the old target.
        RigidBodyMove.SetDestination(transform.position);
        MovementAnimation?.OnMoveStateChanged(false);
    }

    /// <summary>
    /// Seconds at MoveSpeed from the path start to the entry point; added to the time since
    /// _startTime to sample the path.
    /// </summary>
    float _closestProgressTime;
    /// <summary>
    /// Path point nearest the boss when the path was chosen; the approach walks here first.
    /// </summary>
    Vector3 _targetPosition;
    /// <summary>
    /// -1 while approaching the entry point or after a path ends; Time.time once on the path or
    /// since StartChase.
    /// </summary>
    float _startTime;
    Vector2 _pathDirection;
    /// <summary>
    /// Approach position, advanced by hand each frame and written to the transform.
    /// </summary>
    Vector3 _lastPosition;

    /// <summary>
    /// Does nothing if no path is available, otherwise the boss enters the approach state. Closest
    /// time 0.25 on a 40-unit path at speed 5 gives a 2 s offset, so following resumes from that
    /// point rather than the path start.
    /// </summary>
    public void SetPresetMove()
    {
        _currentRunPath = GetRandomRunPath();        
        
        if( _currentRunPath != null)
        {
            _startTime = -1f;
            _lastPosition = transform.position;
            var closestTime = _currentRunPath.GetClosestTimeToPosition(_lastPosition);
            
            var totalLength = _currentRunPath.GetTotalLength();
            _closestProgressTime = closestTime * totalLength /  MoveSpeed;

            _targetPosition = _currentRunPath.GetPositionAtTime(closestTime);

        }
    }

    /// <summary>
    /// Raised only when the path's duration runs out, not when blocked movement drops the path.
    /// </summary>
    public event Action OnPresetPathEnd;

    /// <summary>
    /// Server only. Path mode returns early on every frame it moves, so chase logic runs only
    /// without a path or on the frame a blocked path is cleared.
    /// </summary>
    protected virtual void ChaseUpdate()
    {
        if (!isServer)
            return;

        if (_currentRunPath != null)
        {           

            bool canMove = CanMove;
            bool paused = BossBase.PauseBoss || BossBase.LockMove;

            if (canMove && !paused)
            {
                if(_startTime > 0)
                {
                    // Counts only time on the path, so the approach does not use up PresetTime.
                    var presetTime = Time.time - _startTime;
                    var elpaseTime = _closestProgressTime + presetTime;

                    if( presetTime < PresetTime)
                    {
                        
                        var currentPoint = _currentRunPath.GetPositionAtSpeedAndTime(MoveSpeed, elpaseTime);
                        // A point 0.1 s ahead gives the heading used for facing and Direction.
                        var nextPoint = _currentRunPath.GetPositionAtSpeedAndTime(MoveSpeed, elpaseTime + .1f);

                        Debug.DrawLine(transform.position, currentPoint, Color.green);
                        
                        var direction = nextPoint - currentPoint;
                        var normalized = direction.normalized;

                        BossBase.BossWatch.SetWatchDir(normalized);
                        MovementAnimation?.OnMoveStateChanged(true);

                        _pathDirection = normalized;
                        // Position is set directly, bypassing RigidBodyMove, so the boss sits on
                        // the sampled path point.
                        transform.position = currentPoint;
                    }
                    else
                    {
                        _currentRunPath = null;
                        _startTime = -1;

                        OnPresetPathEnd?.Invoke();
                    }
                }
                else
                {
                    Debug.DrawLine(_lastPosition, _targetPosition, Color.red);
                    
                    var direction = _targetPosition - _lastPosition;
                    var normalized = direction.normalized;
                    // Moves MoveSpeed units per second along the straight line to the entry point.
                    _lastPosition += normalized * MoveSpeed * Time.deltaTime;
                    _pathDirection = normalized;
                    transform.position = _lastPosition;

                    BossBase.BossWatch.SetWatchDir(normalized);

                    // Within 0.1 units the path clock starts, and the next frame snaps to the
                    // sampled path point.
                    if (Vector2.Distance(_lastPosition, _targetPosition) < 0.1f)
                    {
                        _startTime = Time.time;
                    }

                    MovementAnimation?.OnMoveStateChanged(true);
                }

                return;
            }
            else 
            {
                // Being blocked or paused on a path drops it without raising OnPresetPathEnd, then
                // falls through to the chase logic.
                if (_currentRunPath != null)
                {
                    _currentRunPath = null;
                    _startTime = -1;
                }                               
            }
        }


        Entity target = SearchTarget.TargetEntity;
        if (target != null)
        {
            // Measured to CalculateCenter, not the transform origin.
            var dist = Vector2.Distance(target.transform.position, BossBase.CalculateCenter.position);

            bool canMove = CanMove && dist > _chaseRange;
            bool paused = BossBase.PauseBoss || BossBase.LockMove;

            if (canMove && !paused)
            {
                _prevIsMove = true;
                HandleDirectionalMovement(target.transform.position);
                MovementAnimation?.OnMoveStateChanged(true);
            }
            else
            {
                // Stop only on the transition from moving, so a destination reset is not issued
                // every stopped frame.
                if (!_prevIsMove)
                    return;

                _prevIsMove = false;
                MovementAnimation?.OnMoveStateChanged(false);
                RigidBodyMove.SetDestination(transform.position);
            }
        }
        else
        {
            if (!_prevIsMove)
                return;

            _prevIsMove = false;
            MovementAnimation?.OnMoveStateChanged(false);
            RigidBodyMove.SetDestination(transform.position);
        }
    }

    /// <summary>
    /// 방향성 회전 및 이동 업데이트
    /// </summary>
    private void UpdateDirectionRotation()
    {
        // Server only; runs every frame after ChaseUpdate, including in path mode.
        if (!isServer)
            return;

        Entity target = SearchTarget.TargetEntity;
        if (target != null)
        {
            // 타겟 방향 계산
            Vector2 targetDirection = (target.transform.position - BossBase.CalculateCenter.position).normalized;
            float targetAngle = Mathf.Atan2(targetDirection.y, targetDirection.x) * Mathf.Rad2Deg;

            // 타겟과의 각도 차이 계산
            float angleDifference = Mathf.DeltaAngle(_currentAngle, targetAngle);


            // 주기적으로 회전 방향 변경
            if (Time.time - _lastDirectionChangeTime >= _directionChangeInterval)
            {
                // Flips the turn sense each interval; at 90°/s every 2 s this sweeps 180° each way
                // while the target stays within 90°.
                _lastDirectionChangeTime = Time.time;
                _rotateClockwise = !_rotateClockwise;
            }

            float rotationDirection = _rotateClockwise ? 1f : -1f;
            if (Mathf.Abs(angleDifference) > 90f) // 타겟이 현재 방향과 90도 이상 차이날 때
            {
                // Turns toward the target by the sign of the shortest signed difference; heading
                // 0° with the target at 150° gives +1.
                rotationDirection = angleDifference > 0 ? 1f : -1f;
            }

            // 현재 각도 업데이트
            _currentAngle += _rotationSpeed * rotationDirection * Time.deltaTime;
            
            // 각도 정규화 (0-360도)
            if (_currentAngle >= 360f) _currentAngle -= 360f;
            // One wrap per frame keeps the angle in 0..360 as long as a frame's step is under
            // 360°.
            if (_currentAngle < 0f) _currentAngle += 360f;

            // 새로운 이동 방향 계산
            _currentMoveDirection = new Vector2(
                Mathf.Cos(_currentAngle * Mathf.Deg2Rad), 
                Mathf.Sin(_currentAngle * Mathf.Deg2Rad)
            );
        }
        else
        {
            // 타겟이 없을 때는 지속적으로 회전
            if (Time.time - _lastDirectionChangeTime >= _directionChangeInterval)
            {
                // Without a target the heading keeps spinning, still reversing every interval.
                _lastDirectionChangeTime = Time.time;
                _rotateClockwise = !_rotateClockwise;
            }

            float rotationDirection = _rotateClockwise ? 1f : -1f;
            _currentAngle += _rotationSpeed * rotationDirection * Time.deltaTime;
            
            if (_currentAngle >= 360f) _currentAngle -= 360f;
            if (_currentAngle < 0f) _currentAngle += 360f;

            _currentMoveDirection = new Vector2(
                Mathf.Cos(_currentAngle * Mathf.Deg2Rad), 
                Mathf.Sin(_currentAngle * Mathf.Deg2Rad)
            );
        }
    }

    /// <summary>
    /// 방향성 이동 처리
    /// </summary>
    private void HandleDirectionalMovement(Vector2 targetPosition)
    {
        // 현재 이동 방향으로 이동
        Vector2 moveTarget = BossBase.CalculateCenter.position + (Vector3)_currentMoveDirection * 2f;
        
        // 맵 경계 확인 (필요시)
        moveTarget = WorldBound.Clamp(moveTarget);
        
        // The destination is two units ahead of the center along the heading, clamped by
        // WorldBound, so it moves with the boss each frame.
        RigidBodyMove.SetDestination(moveTarget);
        BossBase.BossWatch.SetWatchDir(_currentMoveDirection);
    }

    /// <summary>
    /// 디버그용 시각화
    /// </summary>
    private void OnDrawGizmos()
    {
        if (BossBase == null)
            return;
        
        Vector3 center = BossBase.CalculateCenter.position;
        
        // 현재 이동 방향 표시
        Gizmos.color = Color.yellow;
        Gizmos.DrawRay(center, _currentMoveDirection * 2f);
        
        // 다음 이동 예상 위치 표시
        Gizmos.color = Color.red;
        // Marks the unclamped point HandleDirectionalMovement aims at.
        Gizmos.DrawSphere(center + (Vector3)_currentMoveDirection * 2f, 0.1f);
        
        // 회전 방향 표시
        Vector3 rotationIndicator = Vector3.Cross(_currentMoveDirection, Vector3.forward) * (_rotateClockwise ? 0.5f : -0.5f);
        Gizmos.color = _rotateClockwise ? Color.green : Color.magenta;
        // The cross product with forward gives a perpendicular in the XY plane, and its side shows
        // the turn sense.
        Gizmos.DrawRay(center + (Vector3)_currentMoveDirection * 1.5f, rotationIndicator);
    }

    private void OnDrawGizmosSelected()
    {
        if (BossBase == null)
            return;
            
        Gizmos.color = Color.cyan;
        // Shows BossBase.ChaseRange, not _chaseRange.
        Gizmos.DrawWireSphere(BossBase.CalculateCenter.position, ChaseRange);
    }

    public override void OnSpawned()
    {
        base.OnSpawned();
        // Goes through the setter, so an active path is rescaled if protect mode was on.
        IsProtectMode = false;
    }

    public override void OnDespawned()
    {
        base.OnDespawned();
        // Clearing the collector makes OnUpdate return early.
        RunPathCollector = null;
    }
}
