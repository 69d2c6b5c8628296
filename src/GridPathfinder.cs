/*
 * Builds a uniform grid of nodes centred on this object and marks the cells covered by every
 * Obstacle in the scene as blocked. Cells in a margin around each obstacle get an extra cost, so
 * routes keep clear of it. FindPathAsync converts world points to cells and runs an A* search,
 * yielding to the player loop as it goes. It walks the parent links back into a list of points,
 * then thins that list. Awake builds the grid before Start loads obstacles, and searches take
 * turns because they share the node objects and the buffers.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 2D网格寻路系统 - 负责创建基础网格并提供基础寻路算法基础
/// </summary>
public class GridPathfinder : MonoBehaviour
{
    [Header("Grid Settings")]
    [SerializeField] private Vector2 _worldBounds = new Vector2(100f, 100f); // 世界边界大小
    [SerializeField] private float _cellSize = 0.5f; // 网格单元大小
    [Header("Pathfinding Settings")]
    [SerializeField] private bool _allowDiagonalMovement = true; // 是否允许对角线移动
    /// <summary>
    /// Width of the penalty margin around each obstacle radius; cells inside it stay walkable but
    /// cost more, and OnValidate keeps it at zero or above.
    /// </summary>
    [SerializeField] private float _obstacleInflation = 0.5f; // 障碍物膨胀距离（安全边距）
    
    // 预计算方向数组，避免重复创建
    private static readonly Vector2Int[] DiagonalDirections = new Vector2Int[]
    {
        new Vector2Int( 0,  1), new Vector2Int( 1,  0), new Vector2Int( 0, -1), new Vector2Int(-1,  0), // 上右下左
        new Vector2Int( 1,  1), new Vector2Int( 1, -1), new Vector2Int(-1,  1), new Vector2Int(-1, -1)  // 4个对角
    };
    
    /// <summary>
    /// Used instead of the eight-way table when diagonal movement is off, so every step costs
    /// exactly 1.
    /// </summary>
    private static readonly Vector2Int[] CardinalDirections = new Vector2Int[]
    {
        new Vector2Int( 0, 1), new Vector2Int(1, 0), new Vector2Int( 0, -1), new Vector2Int(-1, 0)
    };
    
    private List<Obstacle> _obstacles = new List<Obstacle>();
    /// <summary>
    /// Created once in Awake; later Inspector changes to bounds or cell size do not resize it.
    /// </summary>
    private Grid2D _grid;
    private Dictionary<Vector2Int, float> _obstacleCosts = new Dictionary<Vector2Int, float>();
    
    // 缓存列表，避免GC分配
    private readonly List<GridNode> _neighborCache = new List<GridNode>(8);
    private readonly HashSet<Vector2Int> _closedSet = new HashSet<Vector2Int>();
    /// <summary>
    /// Best known cost to reach each cell in the current search; a cell absent here counts as not
    /// yet reached.
    /// </summary>
    private readonly Dictionary<Vector2Int, float> _gScores = new Dictionary<Vector2Int, float>();
    private readonly List<Vector2> _pathCache = new List<Vector2>();
    /// <summary>
    /// Unsorted open list; a node can sit here more than once when a cheaper route to it turns up
    /// later.
    /// </summary>
    private readonly List<GridNode> _openQueue = new List<GridNode>();
    private bool _isSearching;

    /// <summary>
    /// 世界边界大小（只读）
    /// </summary>
    public Vector2 WorldBounds => _worldBounds;
    
    /// <summary>
    /// 网格单元大小（只读）
    /// </summary>
    public float CellSize => _cellSize;

    /// <summary>
    /// 获取2D网格实例（只读）
    /// </summary>
    public Grid2D Grid => _grid;

    private void Awake()
    {
        // Runs in Awake so the grid exists before Start calls RefreshObstacles.
        InitializeGrid();
    }

    /// <summary>
    /// Start被调用时执行初始化
    /// </summary>
    private void Start()
    {
        RefreshObstacles();
    }

    /// <summary>
    /// 初始化2D网格系统
    /// </summary>
    private void InitializeGrid()
    {
        // transform.position is a Vector3 and is passed as a Vector2, so z is dropped and the grid
        // lies in the XY plane.
        _grid = new Grid2D(transform.position, _worldBounds, _cellSize);
    }

    /// <summary>
    /// 刷新障碍物信息
    /// </summary>
    public void RefreshObstacles()
    {
        _obstacles.Clear();
        _obstacleCosts.Clear();

        // Collects every Obstacle in the scene; obstacles that move, spawn or vanish are only seen
        // after this method runs again.
        var foundObstacles = FindObjectsByType<Obstacle>(FindObjectsSortMode.None);
        _obstacles.AddRange(foundObstacles);

        UpdateGridWithObstacles();
    }

    /// <summary>
    /// 使用障碍物信息更新网格
    /// </summary>
    private void UpdateGridWithObstacles()
    {
        // 清除所有障碍物标记
        for (int x = 0; x < _grid.Width; x++)
        {
            for (int y = 0; y < _grid.Height; y++)
            {
                var node = _grid.GetNode(new Vector2Int(x, y));
                if (node != null)
                {
                    // Every cell is reset first, so an obstacle that is gone from the list leaves
                    // no blocked or costly cells behind.
                    node.IsWalkable = true;
                    node.ObstacleCost = 0f;
                }
            }
        }

        // 添加障碍物
        foreach (var obstacle in _obstacles)
        {
            if (obstacle == null) continue;

            Vector2 obstacleCenter = obstacle.Center;
            // Example: radius 1 and inflation 0.5 give 1.5, so cells whose centres lie between 1
            // and 1.5 units away get a penalty.
            float inflatedRadius = obstacle.Radius + _obstacleInflation;

            // 计算影响区域
            var minGrid = _grid.WorldToGridPosition(obstacleCenter - Vector2.one * inflatedRadius);
            // The corners of the square around the inflated circle are clamped to the grid, so
            // obstacles partly outside it still mark their in-bounds cells.
            var maxGrid = _grid.WorldToGridPosition(obstacleCenter + Vector2.one * inflatedRadius);

            // 更新影响区域内的所有节点
            for (int x = minGrid.x; x <= maxGrid.x; x++)
            {
                for (int y = minGrid.y; y <= maxGrid.y; y++)
                {
                    var gridPos = new Vector2Int(x, y);
                    if (!_grid.IsValidGridPosition(gridPos)) continue;

                    var node = _grid.GetNode(gridPos);
                    if (node == null) continue;

                    // Uses the cell centre, so a cell counts as blocked only when its centre falls
                    // inside the radius.
                    float distance = Vector2.Distance(node.WorldPosition, obstacleCenter);
                    
                    if (distance <= obstacle.Radius)
                    {
                        // 障碍物内部，标记为不可通行
                        node.IsWalkable = false;
                    }
                    else if (distance <= inflatedRadius)
                    {
                        // 膨胀区域，添加惩罚成本
                        float costMultiplier = 1f - (distance - obstacle.Radius) / _obstacleInflation;
                        // Penalty falls from 10 at the obstacle edge to 0 at the margin edge; with
                        // radius 1 and inflation 0.5, distance 1.25 gives (1 - 0.5) * 10 = 5.
                        // Where margins overlap, the highest penalty is kept, not the sum.
                        node.ObstacleCost = Mathf.Max(node.ObstacleCost, costMultiplier * 10f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// 从起点到目标点寻找路径
    /// </summary>
    /// <returns>路径点列表</returns>
    public async Cysharp.Threading.Tasks.UniTask<List<Vector2>> FindPathAsync(
        Vector2 startPos,
        Vector2 targetPos)
    {
        // 转换为网格坐标
        Vector2Int startGrid = _grid.WorldToGridPosition(startPos);
        // Points outside the grid are clamped to the nearest edge cell rather than rejected.
        Vector2Int targetGrid = _grid.WorldToGridPosition(targetPos);

        // 获取起始和目标节点
        GridNode startNode = _grid.GetNode(startGrid);
        GridNode targetNode = _grid.GetNode(targetGrid);

        // 检查起始和目标位置是否有效
        if (startNode == null || targetNode == null || !targetNode.IsWalkable)
        {
            // Every failure case returns a single-point list holding the raw target, so callers
            // head straight at it.
            _pathCache.Clear();
            _pathCache.Add(targetPos);
            return new List<Vector2>(_pathCache);
        }

        // 如果起点和终点很近，直接返回
        if (Vector2.Distance(startPos, targetPos) < _cellSize * 2f)
        {
            // Example: with cellSize 0.5, points under 1 unit apart skip the search.
            _pathCache.Clear();
            _pathCache.Add(targetPos);
            return new List<Vector2>(_pathCache);
        }

        // One search runs at a time, because the buffers and node costs below are shared.
        while (_isSearching)
        {
            await Cysharp.Threading.Tasks.UniTask.Yield();
        }
        _isSearching = true;

        // 初始化算法所需的数据结构
        _closedSet.Clear();
        _gScores.Clear();
        _openQueue.Clear();
        
        // 重置起始节点
        startNode.GCost = 0f;
        // Heuristic uses the same step costs as real moves, so the estimate is never more than the
        // true cost of an unobstructed route.
        startNode.HCost = CalculateDistanceFast(startGrid, targetGrid);
        startNode.Parent = null;
        
        // The open set is taken lowest FCost first (CompareTo), so the first time the target is
        // taken, the cheapest route to it has been found.
        _openQueue.Add(startNode);
        _gScores[startGrid] = 0f;

        int iterations = 0;
        while (_openQueue.Count > 0)
        {
            iterations++;
            // Every 100 node expansions the search yields one frame, so large searches spread over
            // several frames.
            if (iterations >= 100)
            {
                await Cysharp.Threading.Tasks.UniTask.Yield();
                iterations = 0;
            }

            // Takes the open node with the lowest FCost, ties going to the lower HCost.
            GridNode currentNode = _openQueue[0];
            // Linear scan over the whole open list; each pop costs time in proportion to its size.
            foreach (var node in _openQueue)
                if (node.CompareTo(currentNode) < 0) currentNode = node;
            _openQueue.Remove(currentNode);
            
            // 避免重复处理同一节点
            if (_closedSet.Contains(currentNode.GridPosition))
                continue;

            // Stale duplicate entries are skipped above because only the first pop of a cell
            // closes it.
            _closedSet.Add(currentNode.GridPosition);

            // 如果到达目标，构建路径
            if (currentNode.GridPosition == targetGrid)
            {
                _isSearching = false;
                // The flag is cleared before returning so a waiting search can start.
                return ConstructPathOptimized(currentNode);
            }

            // 获取邻居节点
            GetNeighborsOptimized(currentNode.GridPosition);

            foreach (var neighbor in _neighborCache)
            {
                if (_closedSet.Contains(neighbor.GridPosition) || !neighbor.IsWalkable)
                    continue;

                // 计算移动成本
                float movementCost = CalculateDistanceFast(currentNode.GridPosition, neighbor.GridPosition);
                // The neighbour's obstacle penalty is added on entering it, which steers routes
                // away from inflated margins.
                float newGScore = currentNode.GCost + movementCost + neighbor.ObstacleCost;

                // 如果找到更好的路径或节点未被探索
                if (!_gScores.ContainsKey(neighbor.GridPosition) || 
                    newGScore < _gScores[neighbor.GridPosition])
                {
                    // These fields live on the shared grid nodes, so each search overwrites what
                    // the previous one left there.
                    neighbor.Parent = currentNode;
                    neighbor.GCost = newGScore;
                    neighbor.HCost = CalculateDistanceFast(neighbor.GridPosition, targetGrid);
                    _gScores[neighbor.GridPosition] = newGScore;
                    
                    // The older entry for this cell stays in the list and is dropped when popped
                    // after the cell is closed.
                    _openQueue.Add(neighbor);
                }
            }
        }

        // 没有找到路径，直接返回目标位置
        _isSearching = false;
        _pathCache.Clear();
        _pathCache.Add(targetPos);
        return new List<Vector2>(_pathCache);
    }

    /// <summary>
    /// 优化的邻居节点获取
    /// </summary>
    private void GetNeighborsOptimized(Vector2Int gridPos)
    {
        _neighborCache.Clear();
        
        // Order puts the four straight moves first, so ties between equal-cost routes tend to go
        // straight.
        var directions = _allowDiagonalMovement ? DiagonalDirections : CardinalDirections;

        for (int i = 0; i < directions.Length; i++)
        {
            var neighborPos = gridPos + directions[i];
            var neighborNode = _grid.GetNode(neighborPos);
            
            if (neighborNode != null)
            {
                // Neighbours outside the grid come back null from GetNode and are left out, so
                // edge cells have fewer neighbours.
                _neighborCache.Add(neighborNode);
            }
        }
    }

    /// <summary>
    /// 快速距离计算，避免sqrt运算
    /// </summary>
    private float CalculateDistanceFast(Vector2Int a, Vector2Int b)
    {
        int dx = Mathf.Abs(a.x - b.x);
        int dy = Mathf.Abs(a.y - b.y);
        
        if (_allowDiagonalMovement)
        {
            // 使用预计算的对角线成本
            if (dx > dy)
            {
                // Octile distance: diagonal steps cost 1.414 and the rest cost 1; dx 3 and dy 1
                // give 1.414 + 2 = 3.414.
                return 1.414f * dy + (dx - dy);
            }
            else
            {
                return 1.414f * dx + (dy - dx);
            }
        }
        else
        {
            // Manhattan distance, matching four-way moves.
            return dx + dy;
        }
    }

    /// <summary>
    /// 优化的路径构建
    /// </summary>
    private List<Vector2> ConstructPathOptimized(GridNode endNode)
    {
        // The reused buffer only holds points during reconstruction; smoothing returns a new list,
        // so callers never get this buffer.
        _pathCache.Clear();

        // 从终点回溯到起点
        GridNode currentNode = endNode;
        while (currentNode != null)
        {
            // Follows Parent from the target; the start node has Parent null, which ends the walk.
            _pathCache.Add(currentNode.WorldPosition);
            currentNode = currentNode.Parent;
        }

        // 反转路径
        for (int i = 0; i < _pathCache.Count / 2; i++)
        {
            // Swaps ends inward in place, so the list runs from start cell to target cell.
            var temp = _pathCache[i];
            _pathCache[i] = _pathCache[_pathCache.Count - 1 - i];
            _pathCache[_pathCache.Count - 1 - i] = temp;
        }

        // 简化路径
        return SmoothPathOptimized(_pathCache);
    }

    /// <summary>
    /// 优化的路径平滑处理
    /// </summary>
    private List<Vector2> SmoothPathOptimized(List<Vector2> originalPath)
    {
        // Lists of two points or fewer have nothing to thin and are copied as they are.
        if (originalPath.Count <= 2) 
            return new List<Vector2>(originalPath);

        var smoothed = new List<Vector2>(originalPath.Count);
        smoothed.Add(originalPath[0]);
        
        // 限制采样数量，避免处理大量路径点
        int startSkip = Mathf.Min(3, originalPath.Count - 1);
        for (int i = 1; i <= startSkip; i++)
        {
            // The first four points (index 0 to startSkip) are always kept.
            smoothed.Add(originalPath[i]);
        }
        
        // 只检查中间的关键段
        int sampleInterval = Mathf.Max(1, originalPath.Count / 10);
        
        // Example: 25 points give startSkip 3 and interval 2, so indices 6, 8, … 22 are tested
        // against the points two before and two after.
        for (int i = startSkip + 1 + sampleInterval; i < originalPath.Count - sampleInterval; i += sampleInterval)
        {
            var prev = originalPath[i - sampleInterval];
            var curr = originalPath[i];
            var next = originalPath[Mathf.Min(i + sampleInterval, originalPath.Count - 1)];
            
            // 简化的共线检查
            var dir1 = curr - prev;
            var dir2 = next - curr;
            
            // 如果方向变化显著，保留这个点
            var dotProduct = Vector2.Dot(dir1, dir2);
            // The two segments are never zero length because the path has no repeated cells, so
            // the division is safe.
            var turnCosine = dotProduct / (dir1.magnitude * dir2.magnitude);
            
            // A straight run has cosine 1 and is dropped; a 45-degree turn gives about 0.707 and
            // is kept.
            if (turnCosine < 0.95f) // 大约18度的变化阈值
            {
                smoothed.Add(curr);
            }
        }
        
        // The target cell centre is always the last point.
        smoothed.Add(originalPath[originalPath.Count - 1]);
        return smoothed;
    }

    /// <summary>
    /// 在Scene视图中绘制网格信息
    /// </summary>
    private void OnDrawGizmos()
    {
        // The grid exists only after Awake, so nothing is drawn in edit mode before play.
        if (_grid == null) return;

        Gizmos.color = Color.white;

        // 绘制网格边界
        Vector3 gridCenter = transform.position;
        Vector3 gridSize = new Vector3(_worldBounds.x, _worldBounds.y, 0);
        Gizmos.DrawWireCube(gridCenter, gridSize);

        // 绘制网格线（调试用，仅在单元较大时显示）
        if (_cellSize > 0.5f)
        {
            Gizmos.color = Color.gray;
            // Draws at most about 20 lines per axis; a width of 100 cells draws every fifth line.
            for (int x = 0; x <= _grid.Width; x += Mathf.Max(1, _grid.Width / 20))
            {
                var worldPos = _grid.GridToWorldPosition(new Vector2Int(x, 0));
                var start = new Vector3(worldPos.x - _cellSize * 0.5f, gridCenter.y - _worldBounds.y * 0.5f);
                var end = new Vector3(worldPos.x - _cellSize * 0.5f, gridCenter.y + _worldBounds.y * 0.5f);
                Gizmos.DrawLine(start, end);
            }

            for (int y = 0; y <= _grid.Height; y += Mathf.Max(1, _grid.Height / 20))
            {
                var worldPos = _grid.GridToWorldPosition(new Vector2Int(0, y));
                var start = new Vector3(gridCenter.x - _worldBounds.x * 0.5f, worldPos.y - _cellSize * 0.5f);
                var end = new Vector3(gridCenter.x + _worldBounds.x * 0.5f, worldPos.y - _cellSize * 0.5f);
                Gizmos.DrawLine(start, end);
            }
        }
    }

    /// <summary>
    /// 编辑器验证
    /// </summary>
    private void OnValidate()
    {
        // 确保网格大小合理
        _cellSize = Mathf.Max(0.1f, _cellSize);
        _worldBounds.x = Mathf.Max(1f, _worldBounds.x);
        _worldBounds.y = Mathf.Max(1f, _worldBounds.y);
        
        // 确保膨胀距离合理
        _obstacleInflation = Mathf.Max(0f, _obstacleInflation);
    }

    /// <summary>
    /// 网格节点类
    /// </summary>
    public class GridNode : System.IComparable<GridNode>
    {
        /// <summary>
        /// Position and walkability are set by the grid. The cost fields and Parent are scratch
        /// data written by each search.
        /// </summary>
        public Vector2Int GridPosition;          // 网格坐标
        public Vector2 WorldPosition;            // 世界坐标
        public float GCost;                      // 从起点到当前节点的成本
        public float HCost;                      // 从当前节点到目标的启发式成本
        public GridNode Parent;                  // 父节点
        public bool IsWalkable = true;           // 是否可通行
        public float ObstacleCost;               // 障碍物附近成本

        /// <summary>
        /// A* priority: cost so far plus estimated remaining cost.
        /// </summary>
        public float FCost => GCost + HCost;  

        /// <summary>
        /// Lower FCost sorts first; on a tie, the node closer to the target by heuristic wins, and
        /// a full tie returns 0.
        /// </summary>
        public int CompareTo(GridNode other)
        {
            int compare = FCost.CompareTo(other.FCost);
            if (compare == 0)
            {
                compare = HCost.CompareTo(other.HCost);
            }
            return compare;
        }
    }

    /// <summary>
    /// 2D网格系统
    /// </summary>
    public class Grid2D
    {
        private GridNode[,] _nodes;
        private Vector2 _worldCenter;
        private Vector2 _worldBounds;
        private float _cellSize;
        private int _gridWidth;
        private int _gridHeight;
        
        public int Width => _gridWidth;
        public int Height => _gridHeight;
        public Vector2 WorldCenter => _worldCenter;

        public Grid2D(Vector2 worldCenter, Vector2 worldBounds, float cellSize)
        {
            _worldCenter = worldCenter;
            _worldBounds = worldBounds;
            _cellSize = cellSize;
            
            // Example: bounds 100 and cell 0.5 give 200 columns; bounds 10 and cell 3 give 4
            // columns, so the last cell reaches past the bounds.
            _gridWidth = Mathf.CeilToInt(worldBounds.x / cellSize);
            _gridHeight = Mathf.CeilToInt(worldBounds.y / cellSize);
            
            _nodes = new GridNode[_gridWidth, _gridHeight];
            InitializeNodes();
        }

        private void InitializeNodes()
        {
            for (int x = 0; x < _gridWidth; x++)
            {
                for (int y = 0; y < _gridHeight; y++)
                {
                    var worldPos = GridToWorldPosition(new Vector2Int(x, y));
                    _nodes[x, y] = new GridNode
                    {
                        GridPosition = new Vector2Int(x, y),
                        WorldPosition = worldPos,
                        IsWalkable = true
                    };
                }
            }
        }

        public Vector2 GridToWorldPosition(Vector2Int gridPos)
        {
            // Cell centre; with centre 0, bounds 100 and cell 0.5, column 0 maps to -50 + 0.25 =
            // -49.75.
            float worldX = _worldCenter.x - _worldBounds.x * 0.5f + (gridPos.x + 0.5f) * _cellSize;
            float worldY = _worldCenter.y - _worldBounds.y * 0.5f + (gridPos.y + 0.5f) * _cellSize;
            return new Vector2(worldX, worldY);
        }

        public Vector2Int WorldToGridPosition(Vector2 worldPos)
        {
            float relativeX = worldPos.x - (_worldCenter.x - _worldBounds.x * 0.5f);
            float relativeY = worldPos.y - (_worldCenter.y - _worldBounds.y * 0.5f);
            
            // Floor then clamp; x = 49.9 gives 99.9 / 0.5 = 199.8, so column 199, and anything
            // beyond lands on the edge column.
            int gridX = Mathf.FloorToInt(relativeX / _cellSize);
            int gridY = Mathf.FloorToInt(relativeY / _cellSize);
            
            return new Vector2Int(
                Mathf.Clamp(gridX, 0, _gridWidth - 1),
                Mathf.Clamp(gridY, 0, _gridHeight - 1)
            );
        }

        public bool IsValidGridPosition(Vector2Int gridPos)
        {
            return gridPos.x >= 0 && gridPos.x < _gridWidth && 
                   gridPos.y >= 0 && gridPos.y < _gridHeight;
        }

        public GridNode GetNode(Vector2Int gridPos)
        {
            // Returns null for out-of-range cells, which callers test instead of catching
            // exceptions.
            if (!IsValidGridPosition(gridPos)) return null;
            return _nodes[gridPos.x, gridPos.y];
        }

        public void SetNodeWalkable(Vector2Int gridPos, bool walkable)
        {
            var node = GetNode(gridPos);
            if (node != null) node.IsWalkable = walkable;
        }

        public void SetNodeObstacleCost(Vector2Int gridPos, float cost)
        {
            var node = GetNode(gridPos);
            if (node != null) node.ObstacleCost = cost;
        }
    }
}
