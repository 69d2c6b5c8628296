/*
 * Places spawn CurrentCount of TotalCount on a rectangle of the given size centered on the origin.
 * The point comes from a near-square grid (fillCenter), from the perimeter (outline), or from the
 * perimeter between edgeBuffer margins (spawnOnEdgesOnly, which takes priority). The point is then
 * rotated by angle degrees about the origin, optionally mirrored in y, and shifted by offset and
 * baseOffset. Spawn checks the spawner and the count and passes one position per call.
 */
using UnityEngine;

namespace Wave.SpawnPosition.Shape
{
    public class Rectangle : ShapeSpawnHandler
    {
        public Vector2 size = new(1, 1);
        public Vector2 offset = Vector2.zero;
        public float angle;
        public bool fillCenter = true;
        public bool spawnOnEdgesOnly;
        public bool flip;
        [Range(0f, 1f)]
        public float edgeBuffer;

        public override void Spawn(SpawnData data)
        {
            if (data.Spawner == null || data.TotalCount <= 0)
            {
                Debug.LogError("Invalid SpawnData");
                return;
            }

            var position = GetPosition(data);
            data.Spawner.SpawnObject(data, position);
        }

        public override Vector2 GetPosition(SpawnData data)
        {
            if (data.TotalCount <= 0)
            {
                Debug.LogWarning("TotalCount is 0 or negative, returning baseOffset");
                return baseOffset;
            }

            Vector2 point;

            if (spawnOnEdgesOnly)
            {
                point = GetEdgePosition(data);
            }
            else if (fillCenter)
            {
                point = GetFilledPosition(data);
            }
            else
            {
                point = GetOutlinePosition(data);
            }

            // Rotation comes before flip and before the offsets are added, so offset and
            // baseOffset are never rotated.
            point = RotatePoint(point, Vector2.zero, angle);

            if (flip)
            {
                point = new Vector2(point.x, -point.y);
            }

            return point + offset + baseOffset;
        }

        private Vector2 GetFilledPosition(SpawnData data)
        {
            // This picks a near-square grid big enough for every spawn. For example, 10 spawns
            // give rows = 4 and cols = 3.
            int rows = Mathf.CeilToInt(Mathf.Sqrt(data.TotalCount));
            int cols = Mathf.CeilToInt(data.TotalCount / (float)rows);

            // The cells fill row by row, so CurrentCount 7 with cols = 3 lands at row 2, col 1.
            int row = data.CurrentCount / cols;
            int col = data.CurrentCount % cols;

            // The + 0.5 puts each spawn at its cell center: three columns across a width of 6 give
            // x = −2, 0 and 2.
            float x = Mathf.Lerp(-size.x / 2, size.x / 2, (col + 0.5f) / cols);
            float y = Mathf.Lerp(-size.y / 2, size.y / 2, (row + 0.5f) / rows);

            return new Vector2(x, y);
        }

        private Vector2 GetOutlinePosition(SpawnData data)
        {
            // Since CurrentCount is below TotalCount, t stays in [0, 1). The walk starts at (−w/2,
            // −h/2), goes along the bottom toward +x, up the right side, back along the top and
            // down the left. For example, a 2 × 1 rectangle with 6 spawns puts spawn 3 at distance
            // 3, which is (1, 0.5).
            float t = (float)data.CurrentCount / data.TotalCount;
            float perimeter = 2 * (size.x + size.y);
            float distanceAlongPerimeter = t * perimeter;

            if (distanceAlongPerimeter < size.x)
            {
                return new Vector2(distanceAlongPerimeter - size.x / 2, -size.y / 2);
            }
            distanceAlongPerimeter -= size.x;

            if (distanceAlongPerimeter < size.y)
            {
                return new Vector2(size.x / 2, distanceAlongPerimeter - size.y / 2);
            }
            distanceAlongPerimeter -= size.y;

            if (distanceAlongPerimeter < size.x)
            {
                return new Vector2(size.x / 2 - distanceAlongPerimeter, size.y / 2);
            }
            distanceAlongPerimeter -= size.x;

            return new Vector2(-size.x / 2, size.y / 2 - distanceAlongPerimeter);
        }

        private Vector2 GetEdgePosition(SpawnData data)
        {
            float t = (float)data.CurrentCount / data.TotalCount;
            float perimeter = 2 * (size.x + size.y);
            // edgeBuffer trims both ends of the walk, so a buffer of 0.1 on a perimeter of 10
            // spreads the spawns from distance 1 toward 9, with 9 itself never reached.
            float distanceAlongPerimeter = Mathf.Lerp(edgeBuffer * perimeter, (1 - edgeBuffer) * perimeter, t);

            if (distanceAlongPerimeter < size.x)
            {
                return new Vector2(distanceAlongPerimeter - size.x / 2, -size.y / 2);
            }
            distanceAlongPerimeter -= size.x;

            if (distanceAlongPerimeter < size.y)
            {
                return new Vector2(size.x / 2, distanceAlongPerimeter - size.y / 2);
            }
            distanceAlongPerimeter -= size.y;

            if (distanceAlongPerimeter < size.x)
            {
                return new Vector2(size.x / 2 - distanceAlongPerimeter, size.y / 2);
            }
            distanceAlongPerimeter -= size.x;

            // The remainder runs down the left side from the top-left corner.
            return new Vector2(-size.x / 2, size.y / 2 - distanceAlongPerimeter);
        }

        private Vector2 RotatePoint(Vector2 point, Vector2 pivot, float angle)
        {
            float angleInRadians = angle * Mathf.Deg2Rad;
            float cosAngle = Mathf.Cos(angleInRadians);
            float sinAngle = Mathf.Sin(angleInRadians);
            var translatedPoint = point - pivot;
            float xNew = translatedPoint.x * cosAngle - translatedPoint.y * sinAngle;
            float yNew = translatedPoint.x * sinAngle + translatedPoint.y * cosAngle;
            return new Vector2(xNew, yNew) + pivot;
        }

        public override void OnSceneGUI(SpawnData data)
        {
        }
    }
}
