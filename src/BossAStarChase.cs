/*
 * Drives a boss toward its current target on the server, either straight at it or along waypoints
 * from a GridPathfinder child. Update calls ChaseUpdate, which decides whether the boss moves.
 * While the boss moves with grid pathfinding on, HandleGridPathFindingMovement throttles path
 * requests and FollowCurrentPath steers through the waypoint list that RequestNewPath replaces. A
 * fresh path id is issued whenever that list is replaced or cleared, which invalidates the cached
 * length read by AStarPathDistance.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

public class BossAStarChase : BossMove
{
    /// <summary>
    /// Distance from the boss center at which the current waypoint counts as reached, so
    /// FollowCurrentPath moves on to the next one.
    /// </summary>
    [SerializeField] private float _reachDistance = 0.3f;
    [SerializeField] private bool _useGridPathFinding = true;
    /// <summary>
    /// The boss only moves while the target is farther than this from its center; it is separate
    /// from the ChaseRange property.
    /// </summary>
    [SerializeField] private float _chaseRange = 1.0f;
    
    private List<Vector2> _currentPath = new List<Vector2>();
    /// <summary>
    /// Identifies the path now held in _currentPath; it is renewed each time that path is replaced
    /// or cleared.
    /// </summary>
    private System.Ulid _currentPathId = System.Ulid.NewUlid();
    /// <summary>
    /// Id of the path whose length is stored in _cachedPathDistance; the stored value is valid only
    /// while this equals _currentPathId.
    /// </summary>
    private System.Ulid _cachedPathId = System.Ulid.Empty;

    /// <summary>
    /// A new path is requested once every this many calls of HandleGridPathFindingMovement, so with
    /// 6 the counter runs 1 to 6 and resets on the sixth.
    /// </summary>
    private int _pathUpdateFrameSkip = 6;
    private int _currentPathIndex = 0;
    /// <summary>
    /// Set while a RequestNewPath call is awaiting the pathfinder, so no second request starts in
    /// the meantime.
    /// </summary>
    private bool _isPathFinding = false;
    
    private float? _cachedPathDistance;

    /// <summary>
    /// Length of the current waypoint path as the sum of its segment lengths, e.g. (0,0), (3,0),
    /// (3,4) gives 3 + 4 = 7.
    /// </summary>
    public float AStarPathDistance
    {
        get
        {
            // With no path or a single node there is no segment to measure, so a fixed 20 is
            // returned instead of zero.
            if (_currentPath == null || _currentPath.Count < 2)
                return 20;
            
            // Reuses the stored sum while the path id is unchanged since it was computed.
            if (_cachedPathDistance.HasValue && _cachedPathId == _currentPathId)
                return _cachedPathDistance.Value;
            
            float totalDistance = 0f;
            for (int i = 0; i < _currentPath.Count - 1; i++)
            {
                totalDistance += Vector2.Distance(_currentPath[i], _currentPath[i + 1]);
            }
            
            _cachedPathDistance = totalDistance;
            _cachedPathId = _currentPathId;
            return totalDistance;
        }
    }
    
    protected override float ChaseRange => BossBase.ChaseRange;
    
    /// <summary>
    /// Unit vector from the boss center toward the destination last given to the rigidbody mover.
    /// </summary>
    public Vector2 Direction => (Vector2)(RigidBodyMove.destination - BossBase.CalculateCenter.position).normalized;
    
    protected override void Update()
    {
        // Movement runs first; the obstacle refresh after it does not depend on whether the boss
        // moved.
        ChaseUpdate();
        
        if (_useGridPathFinding)
        {
            UpdateGridPathFinding();
        }
    }

    protected override void Start()
    {
        base.Start();
        // The pathfinder is set up after the base start; one assigned in the inspector is kept.
        InitializeGridPathfinder();
    }

    /// <summary>
    /// Creates a child object holding a GridPathfinder at the boss's own position when grid
    /// pathfinding is on and none is assigned.
    /// </summary>
    private void InitializeGridPathfinder()
    {
        if (_useGridPathFinding && _gridPathfinder == null)
        {
            GameObject pathfinderObj = new GameObject("GridPathfinder");
            pathfinderObj.transform.SetParent(transform);
            pathfinderObj.transform.localPosition = Vector3.zero;
            _gridPathfinder = pathfinderObj.AddComponent<GridPathfinder>();
        }
    }
    [SerializeField] private GridPathfinder _gridPathfinder;
    
    public override void StopMove()
    {
        base.StopMove();
        
        // A destination equal to the current position halts the mover.
        RigidBodyMove.SetDestination(transform.position);
        MovementAnimation?.OnMoveStateChanged(false);
        
        _currentPath.Clear();
        _currentPathIndex = 0;
        _cachedPathDistance = null;
        // Clearing the path also issues a new id, so a cached length of the old path is never
        // reused.
        _currentPathId = System.Ulid.NewUlid();
    }
    
    /// <summary>
    /// Whether the last ChaseUpdate left the boss moving, so the stop steps run once per stop
    /// rather than every frame.
    /// </summary>
    private bool _prevIsMove;
    private int _currentFrameCount = 0;
    
    /// <summary>
    /// Per-frame decision, on the server only, of whether the boss chases its target.
    /// </summary>
    protected virtual void ChaseUpdate()
    {
        if (!isServer)
            return;
        
        var target = SearchTarget.TargetEntity;
        if (target != null)
        {
            float distance = Vector2.Distance(target.transform.position, BossBase.CalculateCenter.position);
            // Distance is measured from the boss center; at or inside _chaseRange the boss counts
            // as not moving.
            bool isMove = CanMove && distance > _chaseRange;
            var isBossLock = BossBase.PauseBoss || BossBase.LockMove;
            // When the target is close but the boss is not locked, neither branch runs, so the
            // last destination and animation state are kept.
            if (isMove && !isBossLock)
            {
                _prevIsMove = true;
                
                if (_useGridPathFinding)
                {
                    HandleGridPathFindingMovement(target.transform.position);
                }
                else
                {
                    // 기존 직선 이동 방식
                    RigidBodyMove.SetDestination(target.transform.position);
                    Vector3 dir = (target.transform.position - BossBase.CalculateCenter.position).normalized;
                    BossBase.BossWatch.SetWatchDir(dir);
                }
                
                MovementAnimation?.OnMoveStateChanged(true);
            }
            else if (isBossLock)
            {
                if (!_prevIsMove)
                    return;
                
                _prevIsMove = false;
                MovementAnimation?.OnMoveStateChanged(false);
                RigidBodyMove.SetDestination(transform.position);
            }
        }
        else
        {
            // With no target, the boss is stopped once, on the first frame after it was moving.
            if (!_prevIsMove)
                return;
            
            _prevIsMove = false;
            MovementAnimation?.OnMoveStateChanged(false);
            RigidBodyMove.SetDestination(transform.position);
        }
    }

    /// <summary>
    /// Requests a path on the throttle tick or when none is held, then steers along whichever path
    /// is current, even while a request is still pending.
    /// </summary>
    private void HandleGridPathFindingMovement(Vector2 targetPosition)
    {
        // Performance optimization: only update path every N frames
        _currentFrameCount++;
        bool shouldUpdatePath = false;
        
        if (_currentFrameCount >= _pathUpdateFrameSkip)
        {
            _currentFrameCount = 0;
            shouldUpdatePath = true;
        }
        
        // Check if we need a new path
        if (_currentPath.Count == 0 && !_isPathFinding)
        {
            shouldUpdatePath = true;
        }

        // Request new path if needed
        if (shouldUpdatePath && !_isPathFinding)
        {
            RequestNewPath(targetPosition);
        }
        
        // Follow current path
        FollowCurrentPath();
    }

    /// <summary>
    /// The await lets frames pass, and during them FollowCurrentPath keeps using the old path.
    /// </summary>
    private async void RequestNewPath(Vector2 targetPosition)
    {
        if (_gridPathfinder == null)
            return;

        _isPathFinding = true;
        
        // The path runs from the boss center to the target position as it was when the request was
        // made.
        var newPath = await _gridPathfinder.FindPathAsync(BossBase.CalculateCenter.position, targetPosition);
        
        if (newPath != null && newPath.Count > 0)
        {
            _currentPath = newPath;
            _currentPathIndex = 0;
            _currentPathId = System.Ulid.NewUlid();
            _cachedPathDistance = null;
            
            Vector2 bossPosition = BossBase.CalculateCenter.position;
            // If the boss is already closer to the second node than the first node is, node 0
            // becomes the boss position so it does not walk back; e.g. nodes (0,0), (1,0) with the
            // boss at (0.6,0) give 1 > 0.4, so node 0 becomes (0.6,0).
            if (_currentPath.Count >= 2)
            {
                float firstNodeDistance = Vector2.Distance(_currentPath[0], _currentPath[1]);
                float bossToSecondNodeDistance = Vector2.Distance(bossPosition, _currentPath[1]);
                
                if (firstNodeDistance > bossToSecondNodeDistance)
                {
                    _currentPath[0] = bossPosition;
                    _cachedPathDistance = null;
                }
            }
        }
        else
        {
            // When no path is found, a one-node path straight to the target is used.
            _currentPath = new List<Vector2> { targetPosition };
            _currentPathIndex = 0;
            _currentPathId = System.Ulid.NewUlid();
            _cachedPathDistance = null;
        }
        
        // Cleared only after the new path is in place, which allows the next request.
        _isPathFinding = false;
    }
    
    /// <summary>
    /// Steers toward _currentPath[_currentPathIndex], advancing at most one node per call.
    /// </summary>
    private void FollowCurrentPath()
    {
        // With no nodes left the boss heads straight for the target's current position.
        if (_currentPath.Count == 0 || _currentPathIndex >= _currentPath.Count)
        {
            // Path completed, move directly to target
            var target = SearchTarget.TargetEntity;
            if (target != null)
            {
                RigidBodyMove.SetDestination(target.transform.position);
                BossBase.BossWatch.SetWatchDir(target.transform.position - BossBase.CalculateCenter.position);
            }
            return;
        }

        // Get current target position
        Vector2 currentTarget = _currentPath[_currentPathIndex];
        
        // Check if reached current path node
        if (Vector2.Distance(BossBase.CalculateCenter.position, currentTarget) <= _reachDistance)
        {
            // Within _reachDistance the node counts as reached, and the index moves on in the same
            // call.
            _currentPathIndex++;
            
            if (_currentPathIndex < _currentPath.Count)
            {
                // The next node becomes the destination at once rather than on the following
                // frame.
                currentTarget = _currentPath[_currentPathIndex];
            }
            else
            {
                // Reached final path node, move directly to actual target
                var target = SearchTarget.TargetEntity;
                if (target != null)
                {
                    RigidBodyMove.SetDestination(target.transform.position);
                    BossBase.BossWatch.SetWatchDir(target.transform.position - BossBase.CalculateCenter.position);
                }
                return;
            }
        }
        
        // Move towards current path node
        RigidBodyMove.SetDestination(currentTarget);
        
        Vector2 moveDirection = currentTarget - (Vector2)BossBase.CalculateCenter.position;
        // The boss faces the node it is heading for, not the final target.
        BossBase.BossWatch.SetWatchDir(moveDirection);
    }
    
    private void UpdateGridPathFinding()
    {
        if (!_useGridPathFinding || _gridPathfinder == null)
            return;

        // Periodically refresh obstacles (every 2 seconds to save performance)
        if (Time.time % 2f < Time.deltaTime)
        {
            // Time.time % 2 is below deltaTime on the frame that crosses a multiple of two
            // seconds, e.g. at 4.01 s with a 0.016 s frame 0.01 < 0.016, so obstacles refresh
            // about every 2 s.
            _gridPathfinder.RefreshObstacles();
        }
    }
    
    /// <summary>
    /// Editor gizmos show the path as yellow lines and the nodes as small red spheres, with the
    /// current node as a larger green sphere and its reach radius as a blue wire sphere.
    /// </summary>
    private void OnDrawGizmos()
    {
        if (!_useGridPathFinding || _currentPath == null || _currentPath.Count < 2)
            return;

        // 경로 시각화
        Gizmos.color = Color.yellow;
        for (int i = 0; i < _currentPath.Count - 1; i++)
        {
            Gizmos.DrawLine(_currentPath[i], _currentPath[i + 1]);
        }
        
        // 현재 노드들 표시
        Gizmos.color = Color.red;
        for (int i = 0; i < _currentPath.Count; i++)
        {
            if (i == _currentPathIndex)
            {
                // The color goes back to red after the current node so the later nodes are drawn
                // red.
                Gizmos.color = Color.green;
                Gizmos.DrawSphere(_currentPath[i], 0.2f);
                Gizmos.color = Color.red;
            }
            else
            {
                Gizmos.DrawSphere(_currentPath[i], 0.1f);
            }
        }
        
        // 도달 거리 표시
        if (_currentPathIndex < _currentPath.Count)
        {
            Gizmos.color = Color.blue;
            Gizmos.DrawWireSphere(_currentPath[_currentPathIndex], _reachDistance);
        }
    }
    
    private void OnDrawGizmosSelected()
    {
        if (BossBase == null)
            return;
            
        // 추적 범위 표시 
        Gizmos.color = Color.cyan;
        // Drawn with the ChaseRange property, which reads BossBase.ChaseRange.
        Gizmos.DrawWireSphere(BossBase.CalculateCenter.position, ChaseRange);
    }
}
