/*
 * Places spawns evenly along a polyline through points, which can be closed back to the first
 * point, so spawn i of n sits at the fraction i / (n − 1) of the total length and the first and
 * last spawns land on its ends. A single spawn goes to the average of the points instead. Spawn
 * checks the input, asks GetPosition for the point and passes it to the spawner.
 */
using System;
using UnityEngine;

namespace Wave.SpawnPosition.Shape
{
    public class Line : ShapeSpawnHandler
    {
        public Vector2[] points = Array.Empty<Vector2>();
        public bool connectEdges;

        public override void Spawn(SpawnData data)
        {
            if (data.Spawner == null || data.TotalCount <= 0 || points.Length < 2)
            {
                Debug.LogError("Invalid SpawnData or insufficient points");
                return;
            }

            var position = GetPosition(data);
            data.Spawner.SpawnObject(data, position);
        }

        public override Vector2 GetPosition(SpawnData data)
        {
            if (points.Length < 2)
            {
                Debug.LogWarning("Not enough points defined, returning baseOffset");
                return baseOffset;
            }
            if (data.TotalCount <= 1)
            {
                return GetMidPoint() + baseOffset;
            }
            float totalDistance = GetTotalDistance();
            if (totalDistance <= 0)
            {
                Debug.LogWarning("Total distance is zero, returning first point");
                return points[0] + baseOffset;
            }
            // For example, a total length of 10 with TotalCount 5 and CurrentCount 2 gives 10 ×
            // 2/4 = 5.
            float targetDistance = totalDistance * (data.CurrentCount / (float)(data.TotalCount - 1));
            return GetPointAtDistance(targetDistance) + baseOffset;
        }

        private Vector2 GetMidPoint()
        {
            if (points.Length == 0)
            {
                return Vector2.zero;
            }
            Vector2 sum = Vector2.zero;
            foreach (var point in points)
            {
                sum += point;
            }
            return sum / points.Length;
        }

        private float GetTotalDistance()
        {
            float distance = 0f;
            for (int i = 0; i < points.Length - 1; i++)
            {
                distance += Vector2.Distance(points[i], points[i + 1]);
            }
            // The closing edge counts only for three or more points, because with two it would run
            // back over the one existing segment.
            if (connectEdges && points.Length > 2)
            {
                distance += Vector2.Distance(points[^1], points[0]);
            }
            return distance;
        }

        private Vector2 GetPointAtDistance(float targetDistance)
        {
            float accumulatedDistance = 0f;
            for (int i = 0; i < points.Length; i++)
            {
                Vector2 start = points[i];
                Vector2 end;
                if (i < points.Length - 1)
                {
                    end = points[i + 1];
                }
                else if (connectEdges && points.Length > 2)
                {
                    end = points[0];
                }
                else
                {
                    // Without a closing edge, passing the last point returns that point.
                    return start;
                }
                float segmentLength = Vector2.Distance(start, end);
                if (accumulatedDistance + segmentLength >= targetDistance)
                {
                    // For example, a segment 4 long that starts at accumulated distance 3, with a
                    // target of 5, gives t = 0.5, its midpoint.
                    float t = (targetDistance - accumulatedDistance) / segmentLength;
                    return Vector2.Lerp(start, end, t);
                }
                accumulatedDistance += segmentLength;
            }
            // This is reached only if float rounding leaves the target beyond every segment, so
            // the path's end point is returned.
            return connectEdges && points.Length > 2 ? points[0] : points[^1];
        }

        public override void OnSceneGUI(SpawnData data)
        {
        }
    }
}
