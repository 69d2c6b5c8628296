/*
 * Answers geometry questions about one shared 2D boundary collider: whether a point is inside it
 * with an inner margin, where to clamp or project a point onto it, its corners and edge segments,
 * and random or grid positions inside it. Every query reads the static Collider2D property. That
 * property caches the collider on the object tagged WorldBound, builds a placeholder trigger box
 * at the origin when no such object exists, and is reset whenever a scene unloads. Box, circle,
 * polygon, edge and composite colliders get shape-specific handling, and other shapes use the
 * world-aligned bounds. The random and grid helpers filter their candidates through IsIn, and the
 * padded helpers call Clamp or IsIn again.
 */
using UnityEngine;
using System.Linq;
using System;
using Cysharp.Threading.Tasks;
using ObservableCollections;
using System.Collections.Generic;
using R3;
using Mirror;

/// <summary>
/// All members are static, so the boundary state is process-wide and shared by every caller and
/// every scene.
/// </summary>
public static class WorldBound
{
    /// <summary>
    /// Cached real boundary collider, either found by tag in the getter or assigned through the
    /// setter; the getter returns it without searching again until a scene unload clears it.
    /// </summary>
    private static Collider2D _collider2D;
    /// <summary>
    /// Placeholder box used while no tagged object exists; it is never stored in _collider2D, so
    /// each read searches for the tag again and destroys this placeholder once a tagged object
    /// appears.
    /// </summary>
    private static Collider2D _tempCollider2D;
    
    /// <summary>
    /// 区域界限改变时会触发
    /// </summary>
    public static event Action OnBoundsChanged;

    /// <summary>
    /// Subscribes once to scene unloads so a collider from an unloaded scene is not reused; the
    /// next read of Collider2D searches again.
    /// </summary>
    static WorldBound() {
        UnityEngine.SceneManagement.SceneManager.sceneUnloaded += _ =>
        {
            _collider2D = null;
            // Unity defers Destroy to the end of the frame, but the reference is dropped at once,
            // so a later read creates a fresh placeholder.
            if (_tempCollider2D != null) UnityEngine.Object.Destroy(_tempCollider2D.gameObject);
            _tempCollider2D = null;
        };
    }

    /// <summary>
    /// Resolution order is the cached collider, then the tagged object's collider, then the
    /// placeholder; only the setter raises OnBoundsChanged, so a collider discovered by tag raises
    /// no event.
    /// </summary>
    public static Collider2D Collider2D
    {
        get
        {
            // Unity's overloaded != treats a destroyed collider as null, so a stale cache falls
            // through to a new search.
            if (_collider2D != null)
                return _collider2D;
            
            // FindGameObjectWithTag only finds active objects, so an inactive bounds object leads
            // to the placeholder.
            var boundsObj = GameObject.FindGameObjectWithTag("WorldBound");

            if(boundsObj == null) {
                if(_tempCollider2D is null) {
                    _tempCollider2D = new GameObject("TempWorldBound").AddComponent<BoxCollider2D>();
                }
                // These settings are applied again on every read while no tagged object exists, so
                // outside changes to trigger, position or enabled state on the placeholder do not
                // last.
                _tempCollider2D.isTrigger = true;
                _tempCollider2D.transform.position = Vector3.zero;
                _tempCollider2D.enabled = true;
                return _tempCollider2D;
            }

            // Once a real bounds object exists, the placeholder is destroyed.
            if(_tempCollider2D is not null) UnityEngine.Object.Destroy(_tempCollider2D.gameObject);
            _tempCollider2D = null;
            
            _collider2D = boundsObj.GetComponent<Collider2D>();

            // A tagged object without a Collider2D throws instead of falling back to the
            // placeholder; the null lookup result is already in _collider2D, so the next read
            // searches again.
            if (_collider2D == null)
            {
                throw new MissingReferenceException($"GameObject '{boundsObj.name}' has tag 'WorldBound' but no Collider2D component.");
            }
            return _collider2D;
        }
        // Assigning null clears the cache so the next read goes back to the tag search;
        // subscribers are notified even when the same collider is assigned again.
        set
        {
            _collider2D = value;
            OnBoundsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Center of the world-aligned bounds box, which for a rotated or off-center shape can differ
    /// from GetCenterPos.
    /// </summary>
    public static Vector2 Center => Collider2D.bounds.center;

    /// <summary>
    /// Transform position plus the raw offset, with no rotation or scale applied to the offset,
    /// unlike TransformPoint in the vertex helpers. Example: position (2,1) and offset (0.5,0) give
    /// (2.5,1).
    /// </summary>
    public static Vector2 GetCenterPos()
    {
        var col2d = Collider2D;
        return (col2d.offset + (Vector2)col2d.transform.position);
    }

    /// <summary>World-space vertices of the bounds shape (corners or hull).</summary>
    public static List<Vector2> GetAllVertices()
    {
        var verts = new List<Vector2>();
        
        var col = Collider2D;
        var tr = col.transform;

        // Each shape's local points go through TransformPoint so rotation and scale apply; the
        // Vector3 results lose z when converted to Vector2.
        switch (col)
        {
            case BoxCollider2D box:
                // Half extents around the offset; for example, size (10,6) gives corners at ±5 on
                // x and ±3 on y. Order is bottom-left, top-left, top-right, bottom-right.
                var size = box.size / 2;
                var offset = box.offset;
                verts.Add(tr.TransformPoint(offset + new Vector2(-size.x, -size.y)));
                verts.Add(tr.TransformPoint(offset + new Vector2(-size.x,  size.y)));
                verts.Add(tr.TransformPoint(offset + new Vector2( size.x,  size.y)));
                verts.Add(tr.TransformPoint(offset + new Vector2( size.x, -size.y)));
                break;

            case PolygonCollider2D poly:
                // Polygon and edge points are local, so the offset is added before transforming.
                foreach (var p in poly.points)
                    verts.Add(tr.TransformPoint(p + poly.offset));
                break;

            case EdgeCollider2D edge:
                foreach (var p in edge.points)
                    verts.Add(tr.TransformPoint(p + edge.offset));
                break;
                
            // Composite path points pass through offset and transform, as in GetEdges.
            case CompositeCollider2D composite:
                // CompositeCollider2DのGetPathはローカル座標を返すため、オフセットとトランスフォームを適用する
                for (var i = 0; i < composite.pathCount; i++)
                {
                    // Points of all composite paths are appended into one flat list with no marker
                    // between paths, so callers cannot tell where one path ends.
                    var pathPoints = new List<Vector2>();
                    composite.GetPath(i, pathPoints);
                    foreach (var p in pathPoints)
                        verts.Add(tr.TransformPoint(p + composite.offset)); // ワールド座標に変換して追加
                }
                break;
                
            default:
                // Other shapes, such as a circle or capsule, get the four world-aligned bounds
                // corners in the same order as the box case.
                Debug.LogWarning($"GetAllVertices is not fully supported for {col.GetType().Name}. Returning bounding box vertices as a fallback.");
                var bounds = col.bounds;
                verts.Add(bounds.min);
                verts.Add(new Vector2(bounds.min.x, bounds.max.y));
                verts.Add(bounds.max);
                verts.Add(new Vector2(bounds.max.x, bounds.min.y));
                break;
        }
        return verts;
    }
    
    /// <summary>
    /// Returns the collider vertex nearest to position, optionally moved padding units toward the
    /// bounds center and kept inside the padded area.
    /// </summary>
    public static Vector2 FindClosestVertexPoint(Vector3 position, float padding = 0f)
    {
        var vertices = GetAllVertices();
        // GetAllVertices can be empty for a polygon or edge with no points, or a composite with no
        // paths; ClosestPoint is used in that case.
        if (vertices.Count == 0)
        {
            // Fallback for safety, though GetAllVertices should provide something.
            return Collider2D.ClosestPoint(position);
        }

        Vector2 originPos = position;
        float minDistance = float.MaxValue;
        Vector2 closestVertex = originPos;

        foreach (var vertex in vertices)
        {
            // Squared distances order points the same as true distances without a square root; the
            // strict < keeps the first vertex on ties.
            float dist = (vertex - originPos).sqrMagnitude;
            if (dist < minDistance)
            {
                minDistance = dist;
                closestVertex = vertex;
            }
        }
        
        if (padding <= 0f)
        {
            return closestVertex;
        }

        // To apply padding, move from the vertex towards the collider's center.
        Vector2 dirToCenter = (Vector2)Collider2D.bounds.center - closestVertex;

        // A vertex at the bounds center has no direction to move along, so Clamp with the padding
        // decides the point instead.
        if (dirToCenter.sqrMagnitude <= Mathf.Epsilon)
        {
            // The vertex is at the center. Find the nearest vertex on the perimeter by clamping it.
            return Clamp(closestVertex, padding);
        }
        
        // Example: vertex (5,3), bounds center (0,0), padding 1: the direction normalizes to about
        // (-0.86,-0.51), giving about (4.14,2.49).
        Vector2 paddedPoint = closestVertex + dirToCenter.normalized * padding;

        // After trying to apply padding, if the new point is NOT inside the collider,
        // it means the padding was too large and pushed it outside.
        // In this case, we clamp it back to the valid padded area.
        if (!IsIn(paddedPoint, padding))
        {
            paddedPoint = Clamp(paddedPoint, padding);
        }

        return paddedPoint;
    }

    /// <summary>
    /// ワールドの境界の矩形の4点を上書きする配列です
    /// </summary>
    /// <param name="gap"></param>
    /// <param name="buffer"></param>
    public static void GetVertices(float gap, Vector2[] buffer)
    {
        // A null or short buffer is only logged; nothing is written to it.
        if (buffer == null || buffer.Length < 4)
        {
            Debug.LogError("WorldBound.GetVertices: Buffer is null or too small. Required length >= 4.");
            return;
        }

        // Only a warning: the method still writes world-aligned corners for every shape.
        if (Collider2D is CompositeCollider2D || Collider2D is PolygonCollider2D)
        {
            Debug.LogWarning($"GetVertices(buffer) provides AABB vertices for complex colliders, which might be inaccurate. Consider using GetAllVertices() instead.");
        }

        var bounds = Collider2D.bounds;
        var border = new Vector2(gap, gap);

        // Example: bounds min (-5,-3) and max (5,3) with gap 1 give min (-4,-2) and max (4,2); a
        // negative gap enlarges the box instead.
        var min = (Vector2)bounds.min + border;
        var max = (Vector2)bounds.max - border;

        // Corner order is bottom-left, top-left, top-right, bottom-right, matching GetAllVertices
        // for a box.
        buffer[0] = new Vector2(min.x, min.y);
        buffer[1] = new Vector2(min.x, max.y);
        buffer[2] = new Vector2(max.x, max.y);
        buffer[3] = new Vector2(max.x, min.y);
    }

    /// <summary>
    /// 渡された座標が指定された境界内にあるかどうかを判定します
    /// </summary>
    /// <param name="position"></param>
    /// <param name="padding"></param>
    /// <returns></returns>
    public static bool IsIn(Vector2 position, float padding = 0f)
    {
        // Without padding, OverlapPoint alone decides.
        if (padding <= 0f)
        {
            return Collider2D.OverlapPoint(position);
        }

        // A point outside the shape fails at once, so the margin checks below only see inside
        // points.
        if (!Collider2D.OverlapPoint(position))
        {
            return false;
        }

        if (Collider2D is BoxCollider2D box)
        {
            var bounds = box.bounds;
            // Distance to the nearest side on each axis, measured against the world-aligned
            // bounds. Example: bounds x -5..5 and y -3..3 with point (4,0) give distX 1 and distY
            // 3, so padding 0.5 passes and padding 2 fails.
            var distX = Mathf.Min(position.x - bounds.min.x, bounds.max.x - position.x);
            var distY = Mathf.Min(position.y - bounds.min.y, bounds.max.y - position.y);
            return Mathf.Min(distX, distY) >= padding;
        }
        
        if (Collider2D is CircleCollider2D circle)
        {
            var (circleCenter, radius) = WorldCircle(circle);
            // Depth left before the circle edge; for example, radius 5 with the point 3 units from
            // the center leaves 2, which passes any padding up to 2.
            return radius - Vector2.Distance(position, circleCenter) >= padding;
        }

        if (Collider2D is PolygonCollider2D || Collider2D is CompositeCollider2D)
        {
            // The point must be at least padding away from every edge segment, using the unpadded
            // edges from the float overload of GetEdges.
            return GetEdges(0f).All(edge => Vector2.Distance(position, edge.Item1.ClosestPoint(position)) >= padding);
        }
        
        // Other shapes, such as an edge or capsule, measure the distance to ClosestPoint.
        var closestPoint = Collider2D.ClosestPoint(position);
        return Vector2.Distance(position, closestPoint) >= padding;
    }
    
    /// <summary>
    /// 指定された座標を境界線上の最も近い地点にクランプします（境界線ギリギリ）
    /// </summary>
    /// <param name="position"></param>
    public static Vector2 Clamp(Vector2 position)
    {
        // Editor debug lines shown for one second: a red cross at the input, a green cross at the
        // result and a blue line between them. They do not affect the returned value.
        Debug.DrawLine(position + Vector2.up * 0.5f, position - Vector2.up * 0.5f, Color.red, 1f);
        Debug.DrawLine(position + Vector2.right * 0.5f, position - Vector2.right * 0.5f, Color.red, 1f);
        
        // ClosestPoint returns the input unchanged when it is already inside the collider, so only
        // outside points move onto the boundary.
        var closePoint = Collider2D.ClosestPoint(position);
        
        Debug.DrawLine(closePoint + Vector2.up * 0.5f, closePoint - Vector2.up * 0.5f, Color.green, 1f);
        Debug.DrawLine(closePoint + Vector2.right * 0.5f, closePoint - Vector2.right * 0.5f, Color.green, 1f);
        
        Debug.DrawLine(position, closePoint, Color.blue, 1f);
            
        return closePoint;
    }

    /// <summary>
    /// オブジェクトの<see cref="UnityEngine.Collider2D"/>を考慮して指定された位置から<see cref="padding"/>の座標を返します
    /// 大雑把に境界線から<see cref="padding"/>の値出てる(円形なら直線距離padding)座標です
    /// </summary>
    /// <param name="position"></param>
    /// <param name="padding"></param>
    public static Vector2 Clamp(Vector2 position, Vector2 padding)
    {
        // Per-axis padding variant; a zero padding vector returns ClosestPoint as it is.
        var closestPoint = Collider2D.ClosestPoint(position);

        if (padding != Vector2.zero)
        {
            if (Collider2D is BoxCollider2D)
            {
                // For a box, a more precise padding calculation would be axis-aligned
                var bounds = Collider2D.bounds;
                // Example: bounds x -5..5, padding (1,0.5), outside point (7,0): ClosestPoint
                // gives (5,0), which is clamped to (4,0).
                float minX = bounds.min.x + padding.x;
                float maxX = bounds.max.x - padding.x;
                float minY = bounds.min.y + padding.y;
                float maxY = bounds.max.y - padding.y;
                
                closestPoint.x = Mathf.Clamp(closestPoint.x, minX, maxX);
                closestPoint.y = Mathf.Clamp(closestPoint.y, minY, maxY);
            }
            else
            {
                // For other shapes, this is an approximation: push the clamped point away from the collider's center.
                var dir = ((Vector2)Collider2D.bounds.center - closestPoint).normalized;
                // Each axis of the direction is scaled by its own padding component, so when the
                // components differ the move does not follow the true direction.
                closestPoint += new Vector2(dir.x * padding.x, dir.y * padding.y);
            }
        }

        return closestPoint;
    }

    /// <summary>
    /// The circle's world centre and radius: both follow the transform, and the radius scales by
    /// the larger of the x and y scale.
    /// </summary>
    private static (Vector2 center, float radius) WorldCircle(CircleCollider2D circle)
    {
        var tr = circle.transform;
        // Absolute scale values keep the radius positive under a mirrored transform. Example:
        // radius 1 with scale (2,3) gives radius 3.
        return ((Vector2)tr.TransformPoint(circle.offset),
            circle.radius * Mathf.Max(Mathf.Abs(tr.lossyScale.x), Mathf.Abs(tr.lossyScale.y)));
    }

    /// <summary>
    /// オブジェクトの<see cref="UnityEngine.Collider2D"/>を考慮して指定された位置から<see cref="padding"/>の座標を返します
    /// 大雑把に境界線から<see cref="padding"/>の値出てる(円形なら直線距離padding)座標です。
    /// </summary>
    /// <param name="position"></param>
    /// <param name="padding"></param>
    /// <returns></returns>
    public static Vector2 Clamp(Vector2 position, float padding)
    {
        // For CircleCollider2D, special handling to maintain padding from radius
        if (Collider2D is CircleCollider2D circle)
        {
            // Example: center (0,0), radius 5, padding 1: a point at (3,0) is kept and (10,0)
            // becomes (4,0).
            var (center, radius) = WorldCircle(circle);
            var dir = (position - center).normalized;
            var maxDist = radius - padding;
            if (Vector2.Distance(position, center) <= maxDist)
            {
                return position;
            }
            return center + dir * maxDist;
        }

        // For other shapes, clamp to closest point and then push away by padding
        var pos = Collider2D.ClosestPoint(position);
        
        if (padding > 0f)
        {
            // The box result is clamped into the world-aligned bounds shrunk by padding. Example:
            // bounds x -5..5 and padding 1 turn (4.5,0) into (4,0), and (7,0) becomes (5,0) and
            // then (4,0).
            if (Collider2D is BoxCollider2D)
            {
                // Use raw Unity AABB (world-axis) for padding
                var bounds = Collider2D.bounds;
                float minX = bounds.min.x + padding;
                float maxX = bounds.max.x - padding;
                float minY = bounds.min.y + padding;
                float maxY = bounds.max.y - padding;

                pos.x = Mathf.Clamp(pos.x, minX, maxX);
                pos.y = Mathf.Clamp(pos.y, minY, maxY);
            }
            else if (!(Collider2D is CompositeCollider2D))
            {
                // For other shapes, push the clamped point away from the collider's center.
                var dir = ((Vector2)Collider2D.bounds.center - pos).normalized;
                // Other shapes move padding units in a straight line toward the bounds center.
                pos += dir * padding;
            }
        }
        
        return pos;
    }

    /// <summary>
    /// 境界の中のランダムな座標を返します。padding は境界からの内側オフセットです。
    /// </summary>
    public static Vector2 GetRandomPosition(float padding = 0f)
    {
        // Candidates are drawn from the bounds box shrunk by padding and then tested against the
        // real shape, so round or concave shapes reject some draws.
        var bounds = Collider2D.bounds;
        Vector2 min = (Vector2)bounds.min + new Vector2(padding, padding);
        Vector2 max = (Vector2)bounds.max - new Vector2(padding, padding);

        // 試行して見つからない場合はフォールバックで中心に近い点を返す
        for (var attempts = 0; attempts < 200; attempts++)
        {
            // The float Random.Range can return either end of its range.
            var candidate = new Vector2(UnityEngine.Random.Range(min.x, max.x), UnityEngine.Random.Range(min.y, max.y));
            if (IsIn(candidate, padding))
                return candidate;
        }

        Debug.LogWarning("GetRandomPosition failed to find a valid point after 200 attempts. Returning a clamped center position.");
        // The fallback clamps the bounds center onto the shape without padding; a shape that
        // contains its own center gets the center itself back.
        return Clamp((Vector2)bounds.center);
    }

    /// <summary>
    /// 指定座標のX軸、Y軸を伸ばした際に、境界線を超えてしまう場合は境界線内に収める形にして返します。<br/>
    /// 大雑把に上下左右に伸ばした座標四点を返します。<br/>
    /// 境界外の座標を境界内に収める座標を算出したい場合は<see cref="Clamp(Vector2, Vector2)"/>を使用してください。
    /// </summary>
    /// <returns></returns>
    public static void FindEdgePoints(Vector3 position, Vector2[] buffer, float padding = 0f)
    {
        // A null or short buffer is only logged; nothing is written to it.
        if (buffer == null || buffer.Length < 4)
        {
            Debug.LogError("WorldBound.FindEdgePoints: Buffer is null or too small. Required length >= 4.");
            return;
        }

        // Only the world-aligned bounds are used; neither the real shape nor whether position is
        // inside is checked.
        var bounds = Collider2D.bounds;
        var gap = padding;

        float minX = bounds.min.x + gap;
        float minY = bounds.min.y + gap;
        float maxX = bounds.max.x - gap;
        float maxY = bounds.max.y - gap;

        // Buffer order is left and right at the input y, then bottom and top at the input x.
        // Example: bounds x -5..5 and y -3..3, padding 1, position (2,1) give (-4,1), (4,1),
        // (2,-2) and (2,2).
        buffer[0] = new Vector2(minX, position.y);
        buffer[1] = new Vector2(maxX, position.y);
        buffer[2] = new Vector2(position.x, minY);
        buffer[3] = new Vector2(position.x, maxY);
    }

    public static Vector2 FindClosestEdgePoint(Vector3 position, float padding = 0f)
    {
        // Box colliders compare the four sides of the padded world-aligned bounds; every other
        // shape uses ClosestPoint plus a move toward the center.
        if (Collider2D is BoxCollider2D)
        {
            var bounds = Collider2D.bounds;
            var originPos = (Vector2)position;
            var closestPoint = originPos;
            float minDistance = float.MaxValue;
            
            var minX = bounds.min.x + padding;
            var maxX = bounds.max.x - padding;
            var minY = bounds.min.y + padding;
            var maxY = bounds.max.y - padding;

            // 左右の境界線との距離
            var p1 = new Vector2(minX, Mathf.Clamp(originPos.y, minY, maxY));
            // Example: bounds x -5..5 and y -3..3, padding 0, position (4,1): the squared
            // distances are 81, 1, 16 and 4, so the right-side point (5,1) wins. The strict <
            // keeps the earlier side on ties.
            var dist1 = (p1 - originPos).sqrMagnitude;
            if (dist1 < minDistance) { minDistance = dist1; closestPoint = p1; }

            var p2 = new Vector2(maxX, Mathf.Clamp(originPos.y, minY, maxY));
            var dist2 = (p2 - originPos).sqrMagnitude;
            if (dist2 < minDistance) { minDistance = dist2; closestPoint = p2; }

            // 上下の境界線との距離
            var p3 = new Vector2(Mathf.Clamp(originPos.x, minX, maxX), minY);
            var dist3 = (p3 - originPos).sqrMagnitude;
            if (dist3 < minDistance) { minDistance = dist3; closestPoint = p3; }

            var p4 = new Vector2(Mathf.Clamp(originPos.x, minX, maxX), maxY);
            var dist4 = (p4 - originPos).sqrMagnitude;
            if (dist4 < minDistance) { closestPoint = p4; }
            
            return closestPoint;
        }

        // BoxCollider2D以外の場合は、ClosestPointで最も近い点を取得し、paddingを考慮する
        var pos = Collider2D.ClosestPoint(position);
        if (padding == 0f) return pos;

        // Non-zero padding moves the point along the line toward the bounds center.
        var dir = ((Vector2)Collider2D.bounds.center - pos).normalized;
        return pos + dir * padding;
    }

    /// <summary>
    /// 指定された座標(基準座標)と範囲(差分)を元に、境界線内の座標を返します。
    /// <br/>要約すると、"指定した座標を基準に、指定した範囲分伸ばし、境界線内で収めた座標"を返します。
    /// </summary>
    /// <param name="position">基準となる座標</param>
    /// <param name="spreadRange">水平・垂直に広げる差分</param>
    /// <param name="padding">境界からのパディング幅</param>
    /// <returns></returns>
    public static Vector2 GetRandomPosition(Vector2 position, float spreadRange, float padding = 0f)
    {
        // Samples inside the overlap of a square window of half-width spreadRange around position
        // and the padded bounds.
        var bounds = Collider2D.bounds;

        // 1. Define the random generation range based on position and spreadRange
        float minX = position.x - spreadRange;
        float maxX = position.x + spreadRange;
        float minY = position.y - spreadRange;
        float maxY = position.y + spreadRange;

        // 2. Define the boundary constraints based on padding
        float boundMinX = bounds.min.x + padding;
        float boundMaxX = bounds.max.x - padding;
        float boundMinY = bounds.min.y + padding;
        float boundMaxY = bounds.max.y - padding;
        
        // 3. Find the intersection of the two areas. This is the final valid range.
        float finalMinX = Mathf.Max(minX, boundMinX);
        // Example: bounds x -10..10, padding 1, position x 8, spread 3: the window 5..11 meets the
        // padded limit 9, giving 5..9.
        float finalMaxX = Mathf.Min(maxX, boundMaxX);
        float finalMinY = Mathf.Max(minY, boundMinY);
        float finalMaxY = Mathf.Min(maxY, boundMaxY);

        // 4. If there's no valid range, fallback safely.
        if (finalMinX > finalMaxX || finalMinY > finalMaxY)
        {
            // The spread range is entirely outside the allowed boundaries.
            // Instead of returning a potentially wrong fully random position,
            // let's try to see if the original position is valid. If so, return it.
            if(IsIn(position, padding))
                return position;
            // Otherwise, fallback to a purely random point within the main bounds.
            return GetRandomPosition(padding);
        }

        // 5. Attempt to find a valid random point within the calculated intersection range.
        for (var attempts = 0; attempts < 30; attempts++)
        {
            // Up to 30 draws, each checked with IsIn so that non-box shapes are respected.
            float randomX = UnityEngine.Random.Range(finalMinX, finalMaxX);
            float randomY = UnityEngine.Random.Range(finalMinY, finalMaxY);
            var candidate = new Vector2(randomX, randomY);
            
            // The point is already within the padded range, but can be checked with IsIn for non-box shapes.
            if (IsIn(candidate, padding))
                return candidate;
        }

        // 6. Final fallback: if no point is found, clamp a random point of the intersection range into the padded shape.
        return Clamp(new Vector2(UnityEngine.Random.Range(finalMinX, finalMaxX), UnityEngine.Random.Range(finalMinY, finalMaxY)), padding);
    }
    
    /// <summary>
    /// 指定された座標(基準座標)と範囲(差分)を元に、境界線内のグリッド座標のリストを返します。
    /// </summary>
    /// <param name="position">基準となる座標</param>
    /// <param name="spreadRange">水平・垂直に広げる差分</param>
    /// <param name="padding">境界からのパディング幅</param>
    /// <param name="cellSize">グリッドの1セルのサイズ</param>
    /// <returns>グリッド座標のリスト</returns>
    public static List<Vector2> GetGridPositions(Vector2 position, float spreadRange, float padding = 0f, float cellSize = 1f)
    {
        // Lists cell centers on a world grid that lie inside the padded bounds, within spreadRange
        // of position and inside the shape, ordered by x first and then y.
        var bounds = Collider2D.bounds;

        // 1. Define the random generation range based on position and spreadRange
        float minX = position.x - spreadRange;
        float maxX = position.x + spreadRange;
        float minY = position.y - spreadRange;
        float maxY = position.y + spreadRange;

        // 2. Define the boundary constraints based on padding
        float boundMinX = bounds.min.x + padding;
        float boundMaxX = bounds.max.x - padding;
        float boundMinY = bounds.min.y + padding;
        float boundMaxY = bounds.max.y - padding;

        // 3. Find the intersection of the two areas. This is the final valid range.
        float finalMinX = Mathf.Max(minX, boundMinX);
        float finalMaxX = Mathf.Min(maxX, boundMaxX);
        float finalMinY = Mathf.Max(minY, boundMinY);
        float finalMaxY = Mathf.Min(maxY, boundMaxY);

        var validPositions = new List<Vector2>();

        // 4. If there's no valid range, return empty list
        if (finalMinX > finalMaxX || finalMinY > finalMaxY)
        {
            return validPositions;
        }

        // A zero or negative cell size would keep the loops below from ever ending, so 1 is used
        // instead.
        if (cellSize <= 0) cellSize = 1f;

        // 5. Grid Search Logic
        // Attempt to snap to grid within the valid range
        float startX = Mathf.Floor(finalMinX / cellSize) * cellSize;
        // The range is widened out to whole multiples of cellSize so points line up on one world
        // grid wherever position is.
        float endX = Mathf.Ceil(finalMaxX / cellSize) * cellSize;
        float startY = Mathf.Floor(finalMinY / cellSize) * cellSize;
        float endY = Mathf.Ceil(finalMaxY / cellSize) * cellSize;

        float spreadSqr = spreadRange * spreadRange;

        // Example: cellSize 1, position (0,0), spread 2, large bounds: x and y run -2..2 and
        // centers -1.5..2.5. Centers at 2.5 fail check A, leaving 16, and the four at (±1.5,±1.5)
        // have squared distance 4.5, so 12 points remain.
        for (float x = startX; x <= endX; x += cellSize)
        {
            for (float y = startY; y <= endY; y += cellSize)
            {
                // Offset by half cell size to center points in cells
                var p = new Vector2(x + cellSize * 0.5f, y + cellSize * 0.5f);

                // A. Check against padding constraints
                if (p.x < finalMinX || p.x > finalMaxX || p.y < finalMinY || p.y > finalMaxY)
                    continue;

                // B. Check against spread range (circular check)
                if ((p - position).sqrMagnitude > spreadSqr)
                    continue;

                // C. Check against actual collider (IsIn)
                if (IsIn(p, padding))
                {
                    validPositions.Add(p);
                }
            }
        }
        
        return validPositions;
    }

    /// <summary>
    /// 指定された座標(基準座標)と範囲(差分)を元に、境界線内のグリッド座標のリストをシャッフルして指定数返します。
    /// </summary>
    /// <param name="position">基準となる座標</param>
    /// <param name="spreadRange">水平・垂直に広げる差分</param>
    /// <param name="returnCount">返す座標の数</param>
    /// <param name="padding">境界からのパディング幅</param>
    /// <param name="cellSize">グリッドの1セルのサイズ</param>
    public static List<Vector2> GetRandomGridPositions(Vector2 position, float spreadRange, int returnCount, float padding = 0f, float cellSize = 1f)
    {
        // Picks distinct points from the full grid in random order.
        var allGrid = GetGridPositions(position, spreadRange, padding, cellSize);
        var result = new List<Vector2>();

        // A zero or negative count and an empty grid both give an empty list.
        if (returnCount <= 0 || allGrid.Count == 0) return result;

        // Asking for more points than exist returns every grid point, shuffled.
        int countToPick = Mathf.Min(returnCount, allGrid.Count);
        
        // Fisher-Yates Shuffle
        for (int i = allGrid.Count - 1; i > 0; i--)
        {
            // The integer Random.Range excludes its upper end, so i + 1 lets an element stay in
            // place, which a uniform shuffle needs.
            int randomIndex = UnityEngine.Random.Range(0, i + 1);
            // Swap
            (allGrid[i], allGrid[randomIndex]) = (allGrid[randomIndex], allGrid[i]);
        }

        for (int i = 0; i < countToPick; i++)
        {
            result.Add(allGrid[i]);
        }

        return result;
    }

    /// <summary>
    /// Lazy iterator: the collider is read when enumeration starts, and each new enumeration reads
    /// it again.
    /// </summary>
    public static IEnumerable<(LineSegment2D, BoundType)> GetEdges(float gap = 0f)
    {
       var collider = Collider2D;
        var tr = collider.transform;

        // --- Logic for BoxCollider2D ---
        if (collider is BoxCollider2D box)
        {
            // The gap is subtracted from the local half-size before TransformPoint, so it is in
            // collider-local units and scales with the transform. Example: size (10,6), gap 1 and
            // unit scale give corners at ±4 and ±2 around the offset.
            var size = box.size / 2 - new Vector2(gap, gap);
            var offset = box.offset;

            var p0 = tr.TransformPoint(offset + new Vector2(-size.x, -size.y));
            var p1 = tr.TransformPoint(offset + new Vector2(size.x, -size.y));
            var p2 = tr.TransformPoint(offset + new Vector2(-size.x, size.y));
            var p3 = tr.TransformPoint(offset + new Vector2(size.x, size.y));

            // With p0 bottom-left, p1 bottom-right, p2 top-left and p3 top-right, the segments
            // come out as Bottom, Left, Right and Top.
            yield return new(new((Vector2)p0, (Vector2)p1), BoundType.Bottom);
            yield return new(new((Vector2)p0, (Vector2)p2), BoundType.Left);
            yield return new(new((Vector2)p1, (Vector2)p3), BoundType.Right);
            yield return new(new((Vector2)p2, (Vector2)p3), BoundType.Top);
            yield break;
        }

        // --- Logic for Edge/Polygon Collider2D ---
        if (collider is EdgeCollider2D || collider is PolygonCollider2D)
        {
            // The gap is not applied to polygon or edge points.
            var points = (collider as EdgeCollider2D)?.points ?? (collider as PolygonCollider2D).points;
            // Fewer than two points cannot form a segment, so nothing is yielded.
            if (points.Length < 2) yield break;
            
            for (var i = 0; i < points.Length; i++)
            {
                var p1 = (Vector2)tr.TransformPoint(points[i] + collider.offset);
                // The modulo pairs the last point with the first, so n points give n segments
                // forming a closed loop.
                var p2 = (Vector2)tr.TransformPoint(points[(i + 1) % points.Length] + collider.offset);
                yield return new(new(p1, p2), BoundType.None);
            }
            yield break;
        }
        
        // --- Logic for Composite/Stage Colliders ---
        if (collider is CompositeCollider2D composite)
        {
            for (var i = 0; i < composite.pathCount; i++)
            {
                // The array is sized with GetPathPointCount so that GetPath fills exactly one
                // path.
                var pathPoints = new Vector2[composite.GetPathPointCount(i)];
                composite.GetPath(i, pathPoints);
                for (var j = 0; j < pathPoints.Length; j++)
                {
                    // Composite points pass through offset and transform here, as in
                    // GetAllVertices.
                    var p1 = (Vector2)tr.TransformPoint(pathPoints[j] + composite.offset);
                    var p2 = (Vector2)tr.TransformPoint(pathPoints[(j + 1) % pathPoints.Length] + composite.offset);
                    yield return new(new(p1, p2), BoundType.None);
                }
            }
            yield break;
        }

        // --- Fallback: Bounding Box for Circle, Capsule, etc. ---
        Debug.LogWarning($"GetEdges is not fully supported for {collider.GetType().Name}. Returning bounding box edges as a fallback.");
        // Fallback inset of the world-aligned bounds, with the gap in world units.
        var bounds = collider.bounds;
        var fMin = (Vector2)bounds.min + new Vector2(gap, gap);
        var fMax = (Vector2)bounds.max - new Vector2(gap, gap);
        
        var bp0 = new Vector2(fMin.x, fMin.y);
        var bp1 = new Vector2(fMax.x, fMin.y);
        var bp2 = new Vector2(fMin.x, fMax.y);
        var bp3 = new Vector2(fMax.x, fMax.y);

        yield return new(new(bp0, bp1), BoundType.Bottom);
        yield return new(new(bp0, bp2), BoundType.Left);
        yield return new(new(bp1, bp3), BoundType.Right);
        yield return new(new(bp2, bp3), BoundType.Top);
    }

    /// <summary>
    /// Per-axis gap variant. Its box case uses the world-aligned bounds rather than transformed
    /// corners, so a rotated box yields an axis-aligned rectangle. Callers can read the tuple
    /// elements by the names Location and BoundType.
    /// </summary>
    public static IEnumerable<(LineSegment2D Location, BoundType BoundType)> GetEdges(Vector2 gap = default)
    {
        var collider = Collider2D;
        var tr = collider.transform;

        // --- Logic for BoxCollider2D (Padding is possible) ---
        if (collider is BoxCollider2D box)
        {
            var bMin = (Vector2)box.bounds.min;
            var bMax = (Vector2)box.bounds.max;
            // Example: bounds min (-5,-3) and max (5,3) with gap (1,0.5) give the rectangle from
            // (-4,-2.5) to (4,2.5).
            var fMin = bMin + gap;
            var fMax = bMax - gap;
            
            var p0 = new Vector2(fMin.x, fMin.y);
            var p1 = new Vector2(fMax.x, fMin.y);
            var p2 = new Vector2(fMin.x, fMax.y);
            var p3 = new Vector2(fMax.x, fMax.y);

            yield return new(new(p0, p1), BoundType.Bottom);
            yield return new(new(p0, p2), BoundType.Left);
            yield return new(new(p1, p3), BoundType.Right);
            yield return new(new(p2, p3), BoundType.Top);
            yield break;
        }

        // --- Logic for Edge/Polygon Collider2D (Padding was not supported) ---
        if (collider is EdgeCollider2D || collider is PolygonCollider2D)
        {
            // The gap is only checked to raise the warning; the segments below follow the unpadded
            // shape.
            if (gap != Vector2.zero)
            {
                Debug.LogWarning($"GetEdges with a Vector2 gap is not fully supported for {collider.GetType().Name}. Gap will be ignored.");
            }
            var points = (collider as EdgeCollider2D)?.points ?? (collider as PolygonCollider2D).points;
            if (points.Length < 2) yield break;
            
            for (var i = 0; i < points.Length; i++)
            {
                var p1 = (Vector2)tr.TransformPoint(points[i] + collider.offset);
                var p2 = (Vector2)tr.TransformPoint(points[(i + 1) % points.Length] + collider.offset);
                yield return new(new(p1, p2), BoundType.None);
            }
            yield break;
        }

        // --- Logic for Composite/Stage Colliders ---
        if (collider is CompositeCollider2D composite)
        {
            if (gap != Vector2.zero)
            {
                Debug.LogWarning($"GetEdges with a Vector2 gap is not fully supported for {collider.GetType().Name}. Gap will be ignored.");
            }

            for (var i = 0; i < composite.pathCount; i++)
            {
                // The array is sized with GetPathPointCount so that GetPath fills exactly one
                // path; the gap is not applied.
                var pathPoints = new Vector2[composite.GetPathPointCount(i)];
                composite.GetPath(i, pathPoints);
                for (var j = 0; j < pathPoints.Length; j++)
                {
                    var p1 = (Vector2)tr.TransformPoint(pathPoints[j] + composite.offset);
                    var p2 = (Vector2)tr.TransformPoint(pathPoints[(j + 1) % pathPoints.Length] + composite.offset);
                    yield return new(new(p1, p2), BoundType.None);
                }
            }
            yield break;
        }

        // --- Fallback: Bounding Box for Circle, Capsule, etc. (Padding is possible) ---
        Debug.LogWarning($"GetEdges for {collider.GetType().Name} is using bounding box as a fallback.");
        var bounds = collider.bounds;
        // Fallback inset of the world-aligned bounds, per axis in world units.
        var min = (Vector2)bounds.min + gap;
        var max = (Vector2)bounds.max - gap;
        
        var fp0 = new Vector2(min.x, min.y);
        var fp1 = new Vector2(max.x, min.y);
        var fp2 = new Vector2(min.x, max.y);
        var fp3 = new Vector2(max.x, max.y);

        yield return new(new(fp0, fp1), BoundType.Bottom);
        yield return new(new(fp0, fp2), BoundType.Left);
        yield return new(new(fp1, fp3), BoundType.Right);
        yield return new(new(fp2, fp3), BoundType.Top);
    }

    /// <summary>
    /// The integer padding shrinks the world bounds on x and y only, leaving z unchanged, and
    /// Bounds updates its center and extents from the new min and max. Example: bounds
    /// (-5,-3)..(5,3) with padding 1 give (-4,-2)..(4,2).
    /// </summary>
    public static Bounds GetBounds(int padding)
    {
        var collider = Collider2D;
        var bounds = collider.bounds;
        
        bounds.min += new Vector3(padding, padding, 0);
        bounds.max -= new Vector3(padding, padding, 0);

        return bounds;
    }
}
