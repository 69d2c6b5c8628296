/*
 * Gathers jelly items into clusters, moves them toward slots around each cluster centre, and
 * merges fixed-size batches that settle near a centre, all driven from the server. Every
 * _updateInterval seconds Update reclusters the jellies that are not held: it derives a group
 * count, seeds and refines centres with k-means++, then builds groups with a capacity limit and
 * gives each member a slot on a circle around its group's mean. Between reclusters, each frame
 * moves jellies toward their slots and checks every centre for a merge. Movement reaches clients
 * through batched position RPCs. Rope visuals that link jellies to centres are created and
 * released through client RPCs on every peer.
 */
using System;
using System.Collections.Generic;
using CyvaVan.Util;
using R3;
using UnityEngine;
using Mirror;
using ZLinq;

public class JellyItemController : NetworkBehaviour
{
    /// <summary>
    /// Number of jellies consumed by one merge, and also the most members any group may hold when
    /// groups are built.
    /// </summary>
    [SerializeField]
    private int _jelliesPerGroup = 4;

    /// <summary>
    /// Radius around a group centre within which grounded jellies count toward a merge; it is also
    /// the smallest x and z size of the computed bounds.
    /// </summary>
    [SerializeField]
    private float _mergeDistance = 1f;

    /// <summary>
    /// Movement speed in units per second; at 2 and a 0.016 s frame, a jelly advances 0.032 units.
    /// </summary>
    [SerializeField]
    private float _moveSpeed = 2f;

    [SerializeField]
    private float _groupRadius = 0.5f;

    [SerializeField]
    private float _updateInterval = 1f;

    [SerializeField]
    private bool _autoUpdate = true;

    /// <summary>
    /// Every tracked jelly, held or not. UpdateGroupPositions replaces this list with a filtered
    /// copy, so outside references obtained earlier stop tracking it.
    /// </summary>
    private List<Item> _jellies = new();

    /// <summary>
    /// One centre per group, in the same order as the group lists built in UpdateGroupPositions;
    /// CheckAndMergeGroups and the gizmos read it.
    /// </summary>
    private List<Vector3> _groupPositions = new();

    /// <summary>
    /// Server-side steering targets. An entry is dropped once its jelly arrives or becomes held, so
    /// a jelly is steered again only after the next regroup.
    /// </summary>
    private Dictionary<Item, Vector3> _jellyTargetPositions = new();

    /// <summary>
    /// Per-peer map of jelly to rope instance, filled and emptied by the client RPCs on each peer,
    /// including the host.
    /// </summary>
    private Dictionary<Item, TraitRope> _jellyRopes = new();

    /// <summary>
    /// Jellies that the server last told clients to rope; CalculateTargetPositions compares it with
    /// the new set to know which ropes to release.
    /// </summary>
    private HashSet<Item> _serverRopedJellies = new();

    /// <summary>
    /// Shared by every controller; its Value is checked for null before a rope is taken from the
    /// pool.
    /// </summary>
    private static readonly LazyResource<TraitRope> TraitRopePrefab = new("Prefab/JellyRope");

    private float _lastUpdateTime;

    public int JellyCount => _jellies.Count;

    /// <summary>
    /// Duplicate adds are ignored, so the remove handler is subscribed at most once per jelly.
    /// </summary>
    public void AddJelly(Item jelly)
    {
        if (!_jellies.Contains(jelly))
        {
            jelly.OnRemoveEvent += OnRemoveEvent;
            _jellies.Add(jelly);
        }
    }

    /// <summary>
    /// Ropes are cleared on all peers before the jellies themselves are removed.
    /// </summary>
    public void RemoveAllJellies()
    {
        // 清理所有绳子（通过RPC通知所有客户端）
        if (NetworkServer.active)
        {
            RpcClearRopes();
        }

        // Iterates a copy so that any change to _jellies made while a jelly is removed, for
        // example through the OnRemoveEvent handler, does not break the enumeration.
        foreach (Item jelly in new List<Item>(_jellies))
        {
            if (jelly != null && jelly.IsAvailable)
            {
                jelly.Remove();
            }
        }

        _jellies.Clear();
        _groupPositions.Clear();
        _jellyTargetPositions.Clear();
    }

    /// <summary>
    /// Unsubscribes first so this handler runs once per jelly, then drops the jelly from tracking.
    /// </summary>
    void OnRemoveEvent(object sender, ItemEventArgs e)
    {
        e.Item.OnRemoveEvent -= OnRemoveEvent;
        RemoveJelly(e.Item);
    }

    /// <summary>
    /// OnJellyEmpty fires on every call that leaves the list empty, even when the given jelly was
    /// not tracked.
    /// </summary>
    public void RemoveJelly(Item jelly)
    {
        if (_jellies.Contains(jelly))
        {
            _jellies.Remove(jelly);
        }

        // 清理对应的绳子（通过RPC通知所有客户端）
        if (NetworkServer.active)
        {
            RpcRemoveRope(jelly);
        }

        if (_jellies.Count == 0)
        {
            OnJellyEmpty?.Invoke();
            return;
        }
    }

    public event Action OnJellyEmpty;

    /// <summary>
    /// Returns the live list, not a copy.
    /// </summary>
    public List<Item> GetJellies()
    {
        return _jellies;
    }

    public void ClearJellies()
    {
        RemoveAllJellies();
    }

    /// <summary>
    /// Reclustering is throttled to _updateInterval, while movement and merge checks run every
    /// frame. With _autoUpdate off or on a pure client, nothing here runs.
    /// </summary>
    void Update()
    {
        if (!_autoUpdate) return;

        // 只在服务器上执行
        if (!NetworkServer.active) return;

        // 定期更新分组位置
        if (Time.time - _lastUpdateTime >= _updateInterval)
        {
            UpdateGroupPositions();
            _lastUpdateTime = Time.time;
        }

        // 移动果冻到目标位置
        MoveJelliesToTargetPositions();

        // 检查并合并每个分组的成员
        CheckAndMergeGroups();
    }

    /// <summary>
    /// Null and unavailable jellies are pruned first, then held jellies are left out of clustering.
    /// The steps must run in this order, because CalculateTargetPositions indexes _groupPositions
    /// by group index and so needs the centres recalculated from the same groups.
    /// </summary>
    private void UpdateGroupPositions()
    {
        if (_jellies.Count == 0) return;

        // 过滤掉无效的果冻
        _jellies = _jellies.Where(jelly => jelly != null && jelly.IsAvailable).ToList();
        if (_jellies.Count == 0) return;

        // 只对非被抓住的果冻进行分组
        var availableJellies = _jellies.Where(jelly => !jelly.IsHeld).ToList();
        if (availableJellies.Count == 0) return;

        // 计算需要的分组数量
        var requiredGroupCount = CalculateRequiredGroupCount(availableJellies);

        // 使用K-means++方法获取最优中心点
        var centroids = FindOptimalCentroids(availableJellies, requiredGroupCount);

        // 使用最优中心点进行平衡分组
        var groups = CreateBalancedGroupsWithCentroids(availableJellies, centroids);

        // 重新计算实际的分组中心
        _groupPositions = RecalculateCentroids(groups);

        // 计算每个果冻的目标位置
        CalculateTargetPositions(groups);
    }

    /// <summary>
    /// Rebuilds all targets from scratch. Only groups of two or more get ropes, each tied to the
    /// group centre; any jelly roped on the previous pass but not on this one, such as a member of
    /// a now single-jelly group or a jelly that became held, has its rope released.
    /// </summary>
    private void CalculateTargetPositions(List<List<Item>> groups)
    {
        _jellyTargetPositions.Clear();
        var ropedJellies = new HashSet<Item>();

        for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            var group = groups[groupIndex];
            if (group.Count == 0) continue;

            var groupCenter = _groupPositions[groupIndex];
            // A lone jelly sits exactly on its centre, so it gets no rope.
            var hasRope = group.Count > 1; // 只有多个果冻时才需要绳子

            for (var jellyIndex = 0; jellyIndex < group.Count; jellyIndex++)
            {
                var jelly = group[jellyIndex];
                if (jelly == null || !jelly.IsAvailable || jelly.IsHeld) continue;

                // 计算果冻在分组范围内的目标位置
                var targetPosition = CalculateJellyPositionInGroup(groupCenter, jellyIndex, group.Count);
                _jellyTargetPositions[jelly] = targetPosition;

                // 为果冻创建绳子连接（仅在服务器上）
                if (NetworkServer.active)
                {
                    if (hasRope)
                    {
                        RpcUpdateRope(jelly, groupCenter);
                        ropedJellies.Add(jelly);
                    }
                }
            }
        }

        // 清理不再需要绳子的果冻（服务器端）
        if (NetworkServer.active)
        {
            foreach (var oldRopedJelly in _serverRopedJellies)
            {
                if (oldRopedJelly != null && !ropedJellies.Contains(oldRopedJelly))
                {
                    RpcRemoveRope(oldRopedJelly);
                }
            }
            _serverRopedJellies = ropedJellies;
        }
    }

    /// <summary>
    /// 更新绳子连接（通过RPC网络同步到所有客户端）
    /// </summary>
    [ClientRpc]
    private void RpcUpdateRope(Item jelly, Vector3 targetPos)
    {
        // 在所有客户端（包括服务器）上执行
        if (jelly == null) return;

        // Ropes are reused per jelly, so repeated updates only re-aim the existing rope. If the
        // prefab cannot be loaded, the call returns without a rope.
        if (!_jellyRopes.TryGetValue(jelly, out var rope))
        {
            if (TraitRopePrefab.Value == null) return;
            rope = PoolManager.Get(TraitRopePrefab.Value);
            _jellyRopes.Add(jelly, rope);
        }

        // 设置绳子连接
        rope.SetTraitRope(jelly.transform, targetPos);
    }

    /// <summary>
    /// 移除绳子（通过RPC网络同步到所有客户端）
    /// </summary>
    [ClientRpc]
    private void RpcRemoveRope(Item jelly)
    {
        // 在所有客户端（包括服务器）上执行
        if (jelly == null) return;

        if (_jellyRopes.TryGetValue(jelly, out var rope))
        {
            PoolManager.Release(rope);
            _jellyRopes.Remove(jelly);
        }
    }

    /// <summary>
    /// 清理所有绳子（通过RPC网络同步到所有客户端）
    /// </summary>
    [ClientRpc]
    private void RpcClearRopes()
    {
        // 在所有客户端（包括服务器）上执行
        foreach (var rope in _jellyRopes.Values)
        {
            if (rope != null)
            {
                PoolManager.Release(rope);
            }
        }
        _jellyRopes.Clear();
    }

    /// <summary>
    /// Arrived or held jellies are collected and removed after the loop, because removing keys from
    /// a Dictionary while enumerating it throws.
    /// </summary>
    private void MoveJelliesToTargetPositions()
    {
        // 只在服务器执行移动，然后同步到客户端
        if (!NetworkServer.active) return;

        var jeliesToRemove = new List<Item>();

        // 收集需要同步的位置数据
        var movedJellies = new List<Item>();

        foreach (var kvp in _jellyTargetPositions)
        {
            var jelly = kvp.Key;
            var targetPosition = kvp.Value;

            if (jelly == null || !jelly.IsAvailable || jelly.IsHeld)
            {
                if (jelly != null)
                {
                    jeliesToRemove.Add(jelly);
                }
                continue;
            }

            var currentPosition = jelly.transform.position;
            // Direction is normalised, so the step length depends only on _moveSpeed and the frame
            // time, not on how far away the target is.
            var direction = (targetPosition - currentPosition).normalized;
            var distance = Vector3.Distance(currentPosition, targetPosition);

            // 如果已经接近目标位置，直接设置到目标位置并移除
            if (distance <= 0.1f)
            {
                jelly.transform.position = targetPosition;
                jeliesToRemove.Add(jelly);
                movedJellies.Add(jelly);
            }
            else
            {
                // 平滑移动到目标位置
                var moveAmount = direction * _moveSpeed * Time.deltaTime;
                var newPosition = currentPosition + moveAmount;
                jelly.transform.position = newPosition;
                movedJellies.Add(jelly);
            }
        }

        // 批量同步移动后的位置
        if (movedJellies.Count > 0)
        {
            SyncJellyPositions(movedJellies);
        }

        // 移除已到达目标位置的果冻
        foreach (var jelly in jeliesToRemove)
        {
            _jellyTargetPositions.Remove(jelly);
        }
    }

    /// <summary>
    /// 强制重新分组和合并所有果冻
    /// </summary>
    public void GroupAndMergeJellies()
    {
        UpdateGroupPositions();
        _lastUpdateTime = Time.time;
    }

    /// <summary>
    /// 启用或禁用自动更新
    /// </summary>
    public void SetAutoUpdate(bool enabled)
    {
        _autoUpdate = enabled;
        
        if (!enabled)
        {
            // 停止所有正在移动的果冻
            _jellyTargetPositions.Clear();
        }
    }

    /// <summary>
    /// 停止所有果冻的移动
    /// </summary>
    public void StopAllMovement()
    {
        _jellyTargetPositions.Clear();
    }

    /// <summary>
    /// 检查并合并每个分组的成员
    /// </summary>
    private void CheckAndMergeGroups()
    {
        if (_groupPositions.Count == 0) return;

        for (var groupIndex = 0; groupIndex < _groupPositions.Count; groupIndex++)
        {
            var groupCenter = _groupPositions[groupIndex];
            
            // 找到在这个分组中心附近的所有果冻
            var jelliesInGroup = _jellies.Where(jelly => 
                jelly != null && 
                jelly.IsAvailable && 
                jelly.IsGrounded && 
                !jelly.IsHeld &&
                Vector3.Distance(jelly.transform.position, groupCenter) <= _mergeDistance).ToList();

            // 如果这个分组有足够的果冻，进行合并
            if (jelliesInGroup.Count >= _jelliesPerGroup)
            {
                MergeJelliesInGroup(jelliesInGroup, groupCenter);
            }
        }
    }

    /// <summary>
    /// 合并一个分组中的果冻
    /// </summary>
    private void MergeJelliesInGroup(List<Item> jelliesToMerge, Vector3 mergePosition)
    {
        if (jelliesToMerge.Count < _jelliesPerGroup) return;

        var jelliesToActuallyMerge = jelliesToMerge.Take(_jelliesPerGroup).ToList();

        // 移除分组中的果冻
        foreach (var jelly in jelliesToActuallyMerge)
        {
            RemoveJelly(jelly);
            if (jelly.IsAvailable)
            {
                jelly.Remove();
            }

            // 从目标位置字典中移除
            if (_jellyTargetPositions.ContainsKey(jelly))
            {
                _jellyTargetPositions.Remove(jelly);
            }
        }

        // 触发合并事件
        OnMergeJelliesAtPosition?.Invoke(mergePosition);
    }

    public event Action<Vector3> OnMergeJelliesAtPosition;

    /// <summary>
    /// 计算需要的分组数量
    /// </summary>
    private int CalculateRequiredGroupCount(List<Item> availableJellies)
    {
        if (availableJellies.Count <= 0) return 0;

        if (_jelliesPerGroup <= 0) return 1;
        
        // 理想情况下，每组应该有 _jelliesPerGroup 个果冻
        // 所以组数 = ceil(果冻总数 / _jelliesPerGroup)
        int idealGroupCount = Mathf.CeilToInt((float)availableJellies.Count / _jelliesPerGroup);
        
        // 至少需要1个分组
        return Mathf.Max(1, idealGroupCount);
    }

    /// <summary>
    /// 使用K-means++方法找到最优的聚类中心点
    /// </summary>
    private List<Vector3> FindOptimalCentroids(List<Item> availableJellies, int k)
    {
        var positions = availableJellies.Select(j => j.transform.position).ToList();
        
        // 使用K-means++初始化
        var centroids = InitializeCentroids(positions, k);
        
        // 迭代优化聚类中心
        const int maxIterations = 15; // 平衡性能和精度
        for (var iteration = 0; iteration < maxIterations; iteration++)
        {
            var clusters = AssignToClusters(positions, centroids);
            var newCentroids = UpdateCentroids(clusters);
            
            if (CentroidsConverged(centroids, newCentroids, 0.1f))
            {
                break;
            }
            
            centroids = newCentroids;
        }
        
        return centroids;
    }

    /// <summary>
    /// K-means++初始化聚类中心点
    /// </summary>
    private List<Vector3> InitializeCentroids(List<Vector3> positions, int k)
    {
        var centroids = new List<Vector3>();
        var random = new System.Random();
        
        // 随机选择第一个中心点
        centroids.Add(positions[random.Next(positions.Count)]);
        
        // 基于距离概率选择剩余中心点
        for (var i = 1; i < k; i++)
        {
            var distances = new List<float>();
            
            foreach (var pos in positions)
            {
                // 计算到最近中心点的距离
                var minDistance = centroids.Select(c => Vector3.Distance(pos, c)).Min();
                distances.Add(minDistance * minDistance); // 使用距离的平方作为概率权重
            }
            
            // 根据距离概率选择下一个中心点
            var totalDistance = distances.Sum();
            var randomValue = (float)random.NextDouble() * totalDistance;
            var cumulative = 0f;
            
            for (var j = 0; j < positions.Count; j++)
            {
                cumulative += distances[j];
                if (cumulative >= randomValue)
                {
                    centroids.Add(positions[j]);
                    break;
                }
            }
        }
        
        return centroids;
    }

    /// <summary>
    /// 将果冻分配到最近的聚类
    /// </summary>
    private List<List<Vector3>> AssignToClusters(List<Vector3> positions, List<Vector3> centroids)
    {
        var clusters = new List<List<Vector3>>();
        for (var i = 0; i < centroids.Count; i++)
        {
            clusters.Add(new List<Vector3>());
        }
        
        foreach (var pos in positions)
        {
            var closestClusterIndex = 0;
            var minDistance = Vector3.Distance(pos, centroids[0]);
            
            for (var i = 1; i < centroids.Count; i++)
            {
                var distance = Vector3.Distance(pos, centroids[i]);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    closestClusterIndex = i;
                }
            }
            
            clusters[closestClusterIndex].Add(pos);
        }
        
        return clusters;
    }

    /// <summary>
    /// 更新聚类中心点
    /// </summary>
    private List<Vector3> UpdateCentroids(List<List<Vector3>> clusters)
    {
        var newCentroids = new List<Vector3>();
        
        foreach (var cluster in clusters)
        {
            if (cluster.Count == 0)
            {
                // 如果聚类为空，使用果冻群组的中心
                newCentroids.Add(CalculateJelliesBounds().center);
                continue;
            }
            
            var center = Vector3.zero;
            foreach (var pos in cluster)
            {
                center += pos;
            }
            newCentroids.Add(center / cluster.Count);
        }
        
        return newCentroids;
    }

    /// <summary>
    /// 检查中心点是否已收敛
    /// </summary>
    private bool CentroidsConverged(List<Vector3> oldCentroids, List<Vector3> newCentroids, float threshold)
    {
        if (oldCentroids.Count != newCentroids.Count) return false;
        
        for (var i = 0; i < oldCentroids.Count; i++)
        {
            if (Vector3.Distance(oldCentroids[i], newCentroids[i]) > threshold)
            {
                return false;
            }
        }
        
        return true;
    }

    /// <summary>
    /// 基于最优中心点创建平衡分组
    /// </summary>
    private List<List<Item>> CreateBalancedGroupsWithCentroids(List<Item> availableJellies, List<Vector3> centroids)
    {
        var groups = new List<List<Item>>();
        for (var i = 0; i < centroids.Count; i++)
        {
            groups.Add(new List<Item>());
        }
        
        // 为每个果冻分配最近的中心点
        var assignments = new List<int>();
        foreach (var jelly in availableJellies)
        {
            var closestCentroidIndex = FindClosestCentroidIndex(jelly.transform.position, centroids);
            assignments.Add(closestCentroidIndex);
        }
        
        // 平衡分配过程
        var currentCounts = new int[centroids.Count];
        var maxCounts = new int[centroids.Count];
        
        // 设置每个组的最大容量
        for (var i = 0; i < centroids.Count; i++)
        {
            // Because the group count is ceil(n / _jelliesPerGroup), total capacity is at least
            // the jelly count when the size is positive. The overflow branch below is reached only
            // when _jelliesPerGroup is 0 or less, which puts every jelly in its nearest group.
            maxCounts[i] = _jelliesPerGroup;
        }
        
        // 优先分配距离最近的果冻
        var jelliesWithDistance = availableJellies
            .Select((jelly, index) => new
            {
                Jelly = jelly,
                OriginalIndex = index,
                DistanceToCentroid = Vector3.Distance(jelly.transform.position, centroids[assignments[index]])
            })
            .OrderBy(x => x.DistanceToCentroid)
            .ToList();
        
        foreach (var jellyInfo in jelliesWithDistance)
        {
            var assignedGroup = assignments[jellyInfo.OriginalIndex];
            
            // 如果分配的组未满，直接添加
            if (currentCounts[assignedGroup] < maxCounts[assignedGroup])
            {
                groups[assignedGroup].Add(jellyInfo.Jelly);
                currentCounts[assignedGroup]++;
            }
            else
            {
                // 如果分配的组已满，找到最近的未满组
                var bestGroup = -1;
                var minDistance = float.MaxValue;
                
                for (var i = 0; i < centroids.Count; i++)
                {
                    if (currentCounts[i] < maxCounts[i])
                    {
                        var distance = Vector3.Distance(jellyInfo.Jelly.transform.position, centroids[i]);
                        if (distance < minDistance)
                        {
                            minDistance = distance;
                            bestGroup = i;
                        }
                    }
                }
                
                if (bestGroup != -1)
                {
                    groups[bestGroup].Add(jellyInfo.Jelly);
                    currentCounts[bestGroup]++;
                }
                else
                {
                    // 如果所有组都满了，添加到原分组（理论上不应该发生）
                    groups[assignedGroup].Add(jellyInfo.Jelly);
                }
            }
        }
        
        return groups;
    }

    /// <summary>
    /// 找到最近中心点的索引
    /// </summary>
    private int FindClosestCentroidIndex(Vector3 position, List<Vector3> centroids)
    {
        int closestIndex = 0;
        float minDistance = Vector3.Distance(position, centroids[0]);
        
        for (var i = 1; i < centroids.Count; i++)
        {
            var distance = Vector3.Distance(position, centroids[i]);
            if (distance < minDistance)
            {
                minDistance = distance;
                closestIndex = i;
            }
        }
        
        return closestIndex;
    }

    /// <summary>
    /// 重新计算每个分组的实际中心点
    /// </summary>
    private List<Vector3> RecalculateCentroids(List<List<Item>> groups)
    {
        var centroids = new List<Vector3>();
        
        foreach (var group in groups)
        {
            if (group.Count == 0)
            {
                centroids.Add(CalculateJelliesBounds().center);
                continue;
            }
            
            var center = Vector3.zero;
            foreach (var jelly in group)
            {
                center += jelly.transform.position;
            }
            centroids.Add(center / group.Count);
        }
        
        return centroids;
    }

    /// <summary>
    /// 计算所有果冻的包围盒
    /// </summary>
    private Bounds CalculateJelliesBounds()
    {
        if (_jellies.Count == 0) return new Bounds();

        var min = _jellies[0].transform.position;
        var max = _jellies[0].transform.position;

        foreach (var jelly in _jellies)
        {
            var pos = jelly.transform.position;
            min = Vector3.Min(min, pos);
            max = Vector3.Max(max, pos);
        }

        // 确保包围盒的最小尺寸
        var size = max - min;
        if (size.x < _mergeDistance)
        {
            var expandX = (_mergeDistance - size.x) * 0.5f;
            min.x -= expandX;
            max.x += expandX;
        }

        if (size.z < _mergeDistance)
        {
            var expandZ = (_mergeDistance - size.z) * 0.5f;
            min.z -= expandZ;
            max.z += expandZ;
        }

        return new Bounds((min + max) * 0.5f, max - min);
    }

    /// <summary>
    /// 计算果冻在分组中的目标位置
    /// </summary>
    private Vector3 CalculateJellyPositionInGroup(Vector3 groupCenter, int jellyIndex, int totalJellies)
    {
        if (totalJellies == 1)
        {
            return groupCenter;
        }

        // 使用圆形分布排列多个果冻
        var angle = (2 * Mathf.PI * jellyIndex) / totalJellies;
        var offsetRadius = _groupRadius * Mathf.Sqrt(totalJellies - 1) * 0.5f;
        
        var offset = new Vector3(
            Mathf.Cos(angle) * offsetRadius,
            0.0f,
            Mathf.Sin(angle) * offsetRadius
        );
        
        return groupCenter + offset;
    }

    /// <summary>
    /// 在编辑器中显示分组中心点
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (_groupPositions == null) return;

        // 绘制分组中心点
        Gizmos.color = Color.green;
        foreach (var pos in _groupPositions)
        {
            Gizmos.DrawWireSphere(pos, _groupRadius);
        }

        Gizmos.color = Color.red;
        foreach (var pos in _groupPositions)
        {
            Gizmos.DrawWireSphere(pos, _mergeDistance);
        }

        // 绘制果冻包围盒
        if (_jellies.Count <= 0) return;
        
        Gizmos.color = Color.yellow;
        var bounds = CalculateJelliesBounds();
        Gizmos.DrawWireCube(bounds.center, bounds.size);
    }

    #region 网络同步

    /// <summary>
    /// 同步果冻位置（服务器调用，分批发送到客户端）
    /// </summary>
    private void SyncJellyPositions(List<Item> itemsToSync)
    {
        const int pageSize = 20;
        var totalCount = itemsToSync.Count;

        for (var startIndex = 0; startIndex < totalCount; startIndex += pageSize)
        {
            var count = Math.Min(pageSize, totalCount - startIndex);

            var items = new Item[count];
            var positions = new Vector3[count];

            for (var i = 0; i < count; i++)
            {
                var syncItem = itemsToSync[startIndex + i];
                items[i] = syncItem;
                positions[i] = syncItem.transform.position;
            }

            RpcSyncPosition(items, positions);
        }
    }

    /// <summary>
    /// 同步果冻位置（服务器调用客户端）
    /// </summary>
    [ClientRpc]
    private void RpcSyncPosition(Item[] item, Vector3[] position)
    {
        for (var i = 0; i < item.Length; i++)
        {
            if (item[i] != null)
            {
                item[i].transform.position = position[i];
            }
        }
    }

    #endregion
}
