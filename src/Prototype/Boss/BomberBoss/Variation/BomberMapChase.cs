/*
 * Chases the current search target across the bomber map grid using an A* search over four-way,
 * unit-cost steps, treating any cell that holds a map element as blocked. Each frame OnUpdate
 * writes both grid cells into reactive properties; a change in either cell rebuilds the waypoint
 * list, which OnUpdate then follows one cell at a time through the rigidbody mover.
 * NavigateToPosition overrides the chase with a fixed world destination until that destination is
 * reached or the call is cancelled. OnDrawGizmos draws the path and the progress along it.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using R3;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Splines;

namespace Prototype.Boss.BomberBoss.Variation
{
    public class BomberMapChase : Movement
    {
        [SerializeField] private BomberMap bomberMap;
        /// <summary>
        /// Distance in world units at which a waypoint, or NavigateToPosition's destination, counts
        /// as reached.
        /// </summary>
        [SerializeField] private float waypointReachDistance = 0.3f;

        /// <summary>
        /// Both are written every frame in OnUpdate; the DistinctUntilChanged subscriptions in
        /// Awake turn them into path rebuilds only when a cell actually changes.
        /// </summary>
        private readonly ReactiveProperty<Vector2Int> _targetMapPosition = new();
        private readonly ReactiveProperty<Vector2Int> _myMapPosition = new();
        /// <summary>
        /// Cells from the first step after the start cell up to and including the target cell;
        /// empty when no path exists or the mover already shares the target's cell.
        /// </summary>
        private readonly List<Vector2Int> _path = new();
        /// <summary>
        /// Index into _path of the waypoint being approached; reset to 0 on every rebuild.
        /// </summary>
        private int _currentWaypointIndex = 0;
        /// <summary>
        /// When set, OnUpdate heads straight here and ignores both the target and the path.
        /// </summary>
        private Vector2? _fixedDestination = null;

        private LivingEntity Target => SearchTarget.TargetEntity as LivingEntity;

        protected override void Awake()
        {
            base.Awake();

            // In a frame where both cells change, the path is rebuilt twice, and the second
            // rebuild uses both new values.
            _targetMapPosition.DistinctUntilChanged().Subscribe(OnTargetMapPositionChanged).AddTo(this);
            _myMapPosition.DistinctUntilChanged().Subscribe(OnMyMapPositionChanged).AddTo(this);

            if (bomberMap == null)
                bomberMap = FindAnyObjectByType<BomberMap>();
        }

        private void OnTargetMapPositionChanged(Vector2Int newPosition)
        {
            UpdatePathToTarget();
        }

        private void OnMyMapPositionChanged(Vector2Int newPosition)
        {
            UpdatePathToTarget();
        }

        /// <summary>
        /// Example: from (1,2) to (4,0) gives 3 + 2 = 5. On this four-way, unit-cost grid the value
        /// never overestimates the remaining steps, so the search returns a shortest path.
        /// </summary>
        private float CalculateManhattanDistance(Vector2Int from, Vector2Int to)
        {
            return Mathf.Abs(from.x - to.x) + Mathf.Abs(from.y - to.y);
        }

        private void UpdatePathToTarget()
        {
            // Returns before clearing, so when there is no map or no target the previous path
            // stays in place.
            if (bomberMap == null || SearchTarget.TargetEntity == null)
            {
                return;
            }

            _path.Clear();
            _currentWaypointIndex = 0;

            Vector2Int startPos = _myMapPosition.Value;
            Vector2Int targetPos = _targetMapPosition.Value;

            // Standing on the target's cell leaves _path empty, which makes OnUpdate stop the
            // mover.
            if (startPos == targetPos)
            {
                return;
            }

            var openList = new List<PathNode>();
            var closedList = new HashSet<Vector2Int>();
            // Best known step count per cell; a neighbour is queued again only when it is reached
            // more cheaply.
            var gScores = new Dictionary<Vector2Int, float>();

            var startNode = new PathNode
            {
                Position = startPos,
                GCost = 0,
                HCost = CalculateManhattanDistance(startPos, targetPos),
                Parent = null
            };

            openList.Add(startNode);
            gScores[startPos] = 0;

            bool foundPath = false;

            Vector2Int[] directions = new Vector2Int[]
            {
                new(0, 1),
                new(0, -1),
                new(-1, 0),
                new(1, 0)
            };

            // Each pass scans the whole open list for the lowest FCost, with ties going to the
            // lower HCost through PathNode.CompareTo.
            while (openList.Count > 0)
            {
                var currentNode = openList[0];
                int currentIndex = 0;
                for (int i = 1; i < openList.Count; i++)
                {
                    if (openList[i].CompareTo(currentNode) < 0)
                    {
                        currentNode = openList[i];
                        currentIndex = i;
                    }
                }

                openList.RemoveAt(currentIndex);
                if (currentNode.Position == targetPos)
                {
                    foundPath = true;
                    // The start node is the only one without a parent, so it is left out; pushing
                    // onto a stack reverses the parent chain into start-to-target order. Example:
                    // start (0,0) and target (2,0) on an empty row give _path = [(1,0), (2,0)].
                    var stack = new Stack<Vector2Int>();
                    var pathNode = currentNode;
                    while (pathNode.Parent != null)
                    {
                        stack.Push(pathNode.Position);
                        pathNode = pathNode.Parent;
                    }

                    while (stack.Count > 0)
                    {
                        _path.Add(stack.Pop());
                    }

                    break;
                }

                closedList.Add(currentNode.Position);

                foreach (var dir in directions)
                {
                    var neighborPos = currentNode.Position + dir;

                    // A cell is skipped if the map rejects it, if it was already expanded or if
                    // any element sits on it; the target cell is tested the same way, so a target
                    // standing on an occupied cell yields no path.
                    if (!bomberMap.IsValidMapPosition(neighborPos, true) ||
                        closedList.Contains(neighborPos) ||
                        bomberMap.GetElementAtPosition(neighborPos) != null)
                    {
                        continue;
                    }

                    // Every step costs 1, which matches the Manhattan heuristic.
                    float tentativeG = currentNode.GCost + 1;

                    if (gScores.TryGetValue(neighborPos, out float existingG) && tentativeG >= existingG)
                    {
                        continue;
                    }

                    gScores[neighborPos] = tentativeG;

                    var neighborNode = new PathNode
                    {
                        Position = neighborPos,
                        GCost = tentativeG,
                        HCost = CalculateManhattanDistance(neighborPos, targetPos),
                        Parent = currentNode
                    };

                    // Drops any older, costlier entry for the same cell, so the open list holds at
                    // most one node per position.
                    openList.RemoveAll(n => n.Position == neighborPos);
                    openList.Add(neighborNode);
                }
            }

            // With no path found, _path stays empty and the mover stops until a cell change
            // triggers another search.
            if (!foundPath)
            {
                Debug.LogWarning($"경로를 찾을 수 없습니다: {startPos} -> {targetPos}");
            }
        }

        /// <summary>
        /// Returns once the mover is within waypointReachDistance of worldPos or the token is
        /// cancelled; cancellation is caught, so callers see normal completion either way. The
        /// finally block clears the fixed destination and stops movement on both paths, which hands
        /// control back to the chase logic.
        /// </summary>
        public async UniTask NavigateToPosition(Vector2 worldPos, System.Threading.CancellationToken cancellationToken)
        {
            _fixedDestination = worldPos;
            IsStopped = false;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (Vector2.Distance(transform.position, worldPos) < waypointReachDistance)
                        break;
                    // Yields one Update frame between distance checks; a cancellation here throws
                    // into the catch below.
                    await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
                }
            }
            catch (System.OperationCanceledException)
            {
                // Cancelled, stop movement
            }
            finally
            {
                _fixedDestination = null;
                IsStopped = true;
                StopMovement();
            }
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();
            
            // A fixed destination takes priority over chasing and skips the map position updates
            // below.
            if (_fixedDestination.HasValue)
            {
                MoveToWaypoint(_fixedDestination.Value);
                return;
            }
            
            if (SearchTarget.TargetEntity == null)
            {
                StopMovement();
                return;
            }

            // Assigning a new cell here rebuilds _path and resets _currentWaypointIndex through
            // the Awake subscriptions before the checks below run.
            _myMapPosition.Value = bomberMap.GetMapPosition(transform.position);
            _targetMapPosition.Value = bomberMap.GetMapPosition(Target.transform.position);
            
            if (_path.Count == 0)
            {
                StopMovement();
                return;
            }

            // 현재 경로 점으로 이동
            if (_currentWaypointIndex < _path.Count)
            {
                Vector2 currentWaypoint = bomberMap.GetWorldPosition(_path[_currentWaypointIndex]);

                // 현재 경로 점에 도달했는지 확인
                if (Vector2.Distance(transform.position, currentWaypoint) < waypointReachDistance)
                {
                    // At most one waypoint is passed per frame, and the following one is targeted
                    // in the same frame.
                    _currentWaypointIndex++;
                }

                // 아직 도달하지 못했다면 현재 경로 점으로 이동
                if (_currentWaypointIndex < _path.Count)
                {
                    Vector2 targetWaypoint = bomberMap.GetWorldPosition(_path[_currentWaypointIndex]);
                    MoveToWaypoint(targetWaypoint);
                }
                else
                {
                    // Reaching the last waypoint, which is the target's cell, stops the mover
                    // until one of the cells changes.
                    StopMovement();
                }
            }
            else
            {
                StopMovement();
            }
        }

        private void MoveToWaypoint(Vector2 waypoint)
        {
            // The destination is always set, but the walk animation is switched on only when
            // CanMove allows it.
            RigidBodyMove.SetDestination(waypoint);
            
            if(CanMove)
                MovementAnimation?.OnMoveStateChanged(true);
        }

        private void StopMovement()
        {
            // Setting the destination to the current position is how movement is halted.
            RigidBodyMove.SetDestination(transform.position);
            MovementAnimation?.OnMoveStateChanged(false);
        }

        // 디버그용 시각화
        private void OnDrawGizmos()
        {
            // Green marks the waypoint being approached, grey the ones already passed and yellow
            // those ahead; cyan segments lead up to the current waypoint and a white line joins
            // the mover to it.
            if (bomberMap == null || _path.Count == 0) return;

            for (int i = 0; i < _path.Count; i++)
            {
                Vector2 worldPos = bomberMap.GetWorldPosition(_path[i]);

                // 경로 지점 표시
                if (i == _currentWaypointIndex)
                {
                    Gizmos.color = Color.green;
                    Gizmos.DrawSphere(worldPos, 0.2f);
                }
                else if (i < _currentWaypointIndex)
                {
                    Gizmos.color = Color.gray;
                    Gizmos.DrawSphere(worldPos, 0.15f);
                }
                else
                {
                    Gizmos.color = Color.yellow;
                    Gizmos.DrawSphere(worldPos, 0.15f);
                }

                // 경로 선 표시
                if (i > 0)
                {
                    Vector2 prevWorldPos = bomberMap.GetWorldPosition(_path[i - 1]);
                    Gizmos.color = i <= _currentWaypointIndex ? Color.cyan : new Color(0.5f, 0.5f, 0.5f, 0.5f);
                    Gizmos.DrawLine(prevWorldPos, worldPos);
                }
            }

            // 현재 이동 중인 방향 표시
            if (_currentWaypointIndex < _path.Count)
            {
                Vector2 targetPos = bomberMap.GetWorldPosition(_path[_currentWaypointIndex]);
                Gizmos.color = Color.white;
                Gizmos.DrawLine(transform.position, targetPos);
            }
        }

        // A* 경로 찾기를 위한 노드 클래스
        private class PathNode : System.IComparable<PathNode>
        {
            public Vector2Int Position;
            public float GCost; // 시작 지점에서 현재 노드까지의 비용
            public float HCost; // 현재 노드에서 목표까지의 추정 비용
            public PathNode Parent;

            public float FCost => GCost + HCost; // 전체 추정 비용

            /// <summary>
            /// Orders by FCost and then by the lower HCost, so among equally promising nodes the
            /// one nearer the target is expanded first.
            /// </summary>
            public int CompareTo(PathNode other)
            {
                int compare = FCost.CompareTo(other.FCost);
                if (compare == 0)
                {
                    compare = HCost.CompareTo(other.HCost);
                }

                return compare;
            }
        }

    }
}
