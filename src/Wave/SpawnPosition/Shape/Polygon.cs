/*
 * Fills a polygon with up to TotalCount points on a square grid whose spacing is sqrt(area /
 * count). It keeps the grid points that fall inside the outline and then rotates them about the
 * average of the vertices. Spawn emits the whole set in a single call, using loop indices rather
 * than CurrentCount, while GetPosition returns the one point at CurrentCount. The points are
 * cached in internalPoints and rebuilt when the count changes or SetRotation marks them dirty. The
 * grid can produce fewer points than requested, and any missing index falls back to the center
 * point.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wave.SpawnPosition.Shape
{
    public class Polygon : ShapeSpawnHandler
    {
        public Vector2[] points = System.Array.Empty<Vector2>();
        private bool isDirty = true;
        private List<Vector2> internalPoints;
        public float rotation;

        public override void Spawn(SpawnData data)
        {
            if (data.Spawner == null || data.TotalCount <= 0 || points.Length < 3)
            {
                Debug.LogError("Invalid SpawnData or insufficient points");
                return;
            }

            CalculateInternalPoints(data.TotalCount);
            for (int i = 0; i < data.TotalCount; i++)
            {
                Vector2 position = GetPosition(data, i);
                data.Spawner.SpawnObject(data, position);
            }
        }

        public override Vector2 GetPosition(SpawnData data)
        {
            return GetPosition(data, data.CurrentCount);
        }

        private Vector2 GetPosition(SpawnData data, int index)
        {
            if (points.Length < 3)
            {
                Debug.LogWarning("Not enough points defined, returning center point");
                return GetCenterPoint() + baseOffset;
            }

            CalculateInternalPoints(data.TotalCount);

            if (index < 0 || index >= internalPoints.Count)
            {
                Debug.LogWarning("Invalid index, returning center point");
                return GetCenterPoint() + baseOffset;
            }

            return internalPoints[index] + baseOffset;
        }

        private void CalculateInternalPoints(int count)
        {
            // The cache is reused only when it is clean and was built for the same count.
            if (!isDirty && internalPoints != null && internalPoints.Count == count)
            {
                return; // Reuse existing points if nothing has changed
            }

            internalPoints = new List<Vector2>();
            float area = CalculatePolygonArea();
            // This gives about one point per area / count, so an area of 100 with a count of 25
            // gives a spacing of 2.
            float spacing = Mathf.Sqrt(area / count);

            // The grid scan covers the axis-aligned bounding box of the vertices.
            Vector2 min = points[0], max = points[0];
            for (int i = 1; i < points.Length; i++)
            {
                min = Vector2.Min(min, points[i]);
                max = Vector2.Max(max, points[i]);
            }

            for (float y = min.y; y <= max.y; y += spacing)
            {
                for (float x = min.x; x <= max.x; x += spacing)
                {
                    Vector2 point = new Vector2(x, y);
                    // Points past count are dropped while the scan goes on, so the kept points
                    // fill the polygon from min.y upward row by row.
                    if (IsPointInPolygon(point) && internalPoints.Count < count)
                    {
                        internalPoints.Add(point);
                    }
                }
            }

            // Apply rotation to internal points
            Vector2 center = GetCenterPoint();
            for (int i = 0; i < internalPoints.Count; i++)
            {
                // Points are tested against the unrotated outline and rotated afterward, so the
                // whole layout turns with the shape about the vertex average.
                internalPoints[i] = RotatePoint(internalPoints[i], center, rotation);
            }

            isDirty = false;
        }

        private float CalculatePolygonArea()
        {
            float area = 0;
            for (int i = 0; i < points.Length; i++)
            {
                // This is the shoelace formula, with j wrapping to vertex 0. For a unit square
                // (0,0), (1,0), (1,1), (0,1) the sum is 2, so the area is 1, and Abs makes the
                // winding order irrelevant.
                int j = (i + 1) % points.Length;
                area += points[i].x * points[j].y - points[j].x * points[i].y;
            }
            return Mathf.Abs(area) / 2;
        }

        private bool IsPointInPolygon(Vector2 point)
        {
            bool isInside = false;
            for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
            {
                // This is an even-odd ray cast: an edge counts when it straddles the horizontal
                // line through point and meets it to the right of point, and an odd count means
                // inside. The straddle check also keeps the divisor nonzero.
                if (((points[i].y > point.y) != (points[j].y > point.y)) &&
                    (point.x < (points[j].x - points[i].x) * (point.y - points[i].y) / (points[j].y - points[i].y) + points[i].x))
                {
                    isInside = !isInside;
                }
            }
            return isInside;
        }

        private Vector2 GetCenterPoint()
        {
            Vector2 sum = Vector2.zero;
            foreach (var point in points)
            {
                sum += point;
            }
            return sum / points.Length;
        }

        private Vector2 RotatePoint(Vector2 point, Vector2 center, float angle)
        {
            float angleInRadians = angle * Mathf.Deg2Rad;
            float cosAngle = Mathf.Cos(angleInRadians);
            float sinAngle = Mathf.Sin(angleInRadians);
            Vector2 translatedPoint = point - center;
            // This is a standard 2D rotation, counterclockwise for positive degrees in a y-up
            // frame.
            float xNew = translatedPoint.x * cosAngle - translatedPoint.y * sinAngle;
            float yNew = translatedPoint.x * sinAngle + translatedPoint.y * cosAngle;
            return new Vector2(xNew, yNew) + center;
        }

        public void SetRotation(float newRotation)
        {
            // Only a real change marks the cache dirty, so repeating the same value keeps the
            // cached points.
            if (rotation != newRotation)
            {
                rotation = newRotation;
                isDirty = true;
            }
        }

        public override void OnSceneGUI(SpawnData data)
        {
        }
    }
}
