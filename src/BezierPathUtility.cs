/*
 * Evaluates cubic Bezier segments (point, first and second derivative, curvature, chord-sum
 * length) and whole WeightedBezierPath objects, which are sampled through GetPositionAtTime at
 * evenly spaced times. CreateArcLengthTable and GetUniformParameter work as a pair. The first
 * records the normalized distance travelled at each sample, and the second inverts that table to
 * turn a fraction of distance into a path time. The JSON pair copies a path into plain
 * serializable mirror classes and back, matching through the shared field names.
 */
using System.Collections.Generic;
using UnityEngine;

public static class BezierPathUtility
{
    /// <summary>
    /// 곡선의 1차 도함수 계산 (진행 방향)
    /// </summary>
    public static Vector3 GetFirstDerivative(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        // This is the derivative of the Bernstein form in CalculateBezierPoint. At t = 0 it
        // reduces to 3 * (p1 - p0) and at t = 1 to 3 * (p3 - p2), so a handle placed on its end
        // point gives a zero vector there.
        float invT = 1 - t;
        return 3 * invT * invT * (p1 - p0) +
               6 * invT * t * (p2 - p1) +
               3 * t * t * (p3 - p2);
    }

    /// <summary>
    /// 곡선의 2차 도함수 계산 (곡률 정보)
    /// </summary>
    public static Vector3 GetSecondDerivative(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        // The result is linear in t, and collinear, evenly spaced control points make it zero
        // everywhere.
        float invT = 1 - t;
        return 6 * invT * (p2 - 2f * p1 + p0) +
               6 * t * (p3 - 2f * p2 + p1);
    }

    /// <summary>
    /// 주어진 점에서의 곡률 계산
    /// </summary>
    public static float GetCurvature(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        Vector3 firstDeriv = GetFirstDerivative(p0, p1, p2, p3, t);
        Vector3 secondDeriv = GetSecondDerivative(p0, p1, p2, p3, t);

        // Curvature is |B' x B''| / |B'|^3. On a straight segment the two derivatives are
        // parallel, so the cross product and the result are zero.
        Vector3 cross = Vector3.Cross(firstDeriv, secondDeriv);
        float curvature = cross.magnitude;
        float speedCubed = Mathf.Pow(firstDeriv.magnitude, 3);

        // Where the first derivative vanishes, for example p1 == p0 at t = 0, the formula is
        // undefined and 0 is returned instead of dividing by zero.
        return speedCubed > 0 ? curvature / speedCubed : 0;
    }

    /// <summary>
    /// 두 점 사이의 곡선 길이 근사치 계산 (선분 분할 합산)
    /// </summary>
    public static float GetApproximateLength(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, int subdivisions = 10)
    {
        // Sums chord lengths between evenly spaced samples, starting at p0. Chords never exceed
        // the arc, so more subdivisions raise the estimate toward the true length. With
        // subdivisions 0 the loop is skipped and 0 is returned.
        float length = 0;
        Vector3 lastPoint = p0;

        for (int i = 1; i <= subdivisions; i++)
        {
            float t = (float)i / subdivisions;
            Vector3 point = CalculateBezierPoint(p0, p1, p2, p3, t);
            length += Vector3.Distance(lastPoint, point);
            lastPoint = point;
        }

        return length;
    }

    /// <summary>
    /// 단일 베지어 점 계산
    /// </summary>
    public static Vector3 CalculateBezierPoint(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        // The Bernstein weights u^3, 3u^2t, 3ut^2 and t^3 sum to 1. t = 0 yields p0 and t = 1
        // yields p3, while p1 and p2 only pull the curve toward them.
        float u = 1 - t;
        return u * u * u * p0 +
               3 * u * u * t * p1 +
               3 * u * t * t * p2 +
               t * t * t * p3;
    }

    /// <summary>
    /// 호의 길이 테이블 생성 (등간격 보간을 위한 매핑)
    /// </summary>
    public static float[] CreateArcLengthTable(WeightedBezierPath path, int resolution = 100)
    {
        // An empty array here makes GetUniformParameter find no bracket and return 1.
        if (path.SegmentCount == 0) return new float[0];

        // Entry i holds the distance travelled up to path time i / resolution, so the table has
        // resolution + 1 entries starting at 0.
        float[] arcLengths = new float[resolution + 1];
        arcLengths[0] = 0;
        Vector3 lastPoint = path.GetPositionAtTime(0);
        float totalLength = 0;

        for (int i = 1; i <= resolution; i++)
        {
            float t = (float)i / resolution;
            Vector3 point = path.GetPositionAtTime(t);
            totalLength += Vector3.Distance(lastPoint, point);
            arcLengths[i] = totalLength;
            lastPoint = point;
        }

        // 정규화
        if (totalLength > 0)
        {
            // Dividing by the total makes the last entry 1. A zero-length path skips this step and
            // keeps all zeros.
            for (int i = 0; i <= resolution; i++)
            {
                arcLengths[i] /= totalLength;
            }
        }

        return arcLengths;
    }

    /// <summary>
    /// 등간격 보간을 위한 매개변수 t 계산
    /// </summary>
    public static float GetUniformParameter(float[] arcLengthTable, float uniformT)
    {
        // The input is a fraction of arc length. The return value is the path time at which that
        // fraction is reached.
        uniformT = Mathf.Clamp01(uniformT);

        // A linear search for the first pair of neighbouring entries that bracket the input. The
        // table is non-decreasing because it holds cumulative distances.
        for (int i = 0; i < arcLengthTable.Length - 1; i++)
        {
            if (arcLengthTable[i] <= uniformT && uniformT <= arcLengthTable[i + 1])
            {
                // Equal neighbours map to the start of the bracket, as InverseLerp gives 0 for them;
                // the first bracket that matches wins.
                float t = Mathf.InverseLerp(arcLengthTable[i], arcLengthTable[i + 1], uniformT);
                // Example with table {0, 0.2, 0.6, 1}: input 0.4 falls in bracket 1, InverseLerp
                // gives 0.5, and (1 + 0.5) / 3 = 0.5 is returned.
                return (i + t) / (arcLengthTable.Length - 1);
            }
        }

        // Reached when no bracket matches, such as with an empty or one-entry table, or an
        // all-zero table with input above 0.
        return 1.0f;
    }

    /// <summary>
    /// 경로 상에서 주어진 점과 가장 가까운 점의 매개변수 t 찾기
    /// </summary>
    public static float FindClosestPointOnPath(WeightedBezierPath path, Vector3 targetPoint, int resolution = 100)
    {
        // A brute-force search over resolution + 1 evenly spaced times. The answer is always a
        // multiple of 1 / resolution.
        float bestT = 0;
        float bestDistance = float.MaxValue;

        for (int i = 0; i <= resolution; i++)
        {
            float t = (float)i / resolution;
            Vector3 point = path.GetPositionAtTime(t);
            float distance = Vector3.Distance(point, targetPoint);

            // The strict comparison keeps the earliest sample when several are equally close.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestT = t;
            }
        }

        return bestT;
    }

    /// <summary>
    /// 베지어 경로를 JSON으로 직렬화
    /// </summary>
    public static string SerializePathToJson(WeightedBezierPath path)
    {
        // The path is copied into plain serializable classes that JsonUtility writes field by
        // field. The color is kept as four float channels.
        SerializablePathData data = new()
        {
            Points = new SerializablePathPoint[path.Points.Count],
            Segments = new SerializableSegment[path.Segments.Count],
            IsLoop = path.IsLoop,
            PathColor = new SerializableColor
            {
                R = path.PathColor.r,
                G = path.PathColor.g,
                B = path.PathColor.b,
                A = path.PathColor.a
            }
        };

        // 포인트 복사
        for (int i = 0; i < path.Points.Count; i++)
        {
            BezierPathPoint point = path.Points[i];
            data.Points[i] = new SerializablePathPoint
            {
                Position = point.Position,
                Weight = point.Weight
            };
        }

        // 세그먼트 복사
        for (int i = 0; i < path.Segments.Count; i++)
        {
            BezierSegment segment = path.Segments[i];
            data.Segments[i] = new SerializableSegment
            {
                StartPoint = segment.StartPoint,
                StartTangent = segment.StartTangent,
                EndTangent = segment.EndTangent,
                EndPoint = segment.EndPoint,
                Weight = segment.Weight
            };
        }

        return JsonUtility.ToJson(data, true);
    }

    /// <summary>
    /// JSON에서 베지어 경로 역직렬화
    /// </summary>
    public static WeightedBezierPath DeserializePathFromJson(string json)
    {
        // The mirror classes' field names are the JSON keys, so the input must use the names
        // SerializePathToJson writes.
        var data = JsonUtility.FromJson<SerializablePathData>(json);
        var path = new WeightedBezierPath();

        // 포인트 복사
        path.Points = new List<BezierPathPoint>();
        for (int i = 0; i < data.Points.Length; i++)
        {
            var point = data.Points[i];
            BezierPathPoint bezierPoint = new(point.Position, point.Weight);
            path.Points.Add(bezierPoint);
        }

        // 세그먼트 복사
        path.Segments = new List<BezierSegment>();
        for (int i = 0; i < data.Segments.Length; i++)
        {
            var segment = data.Segments[i];
            // Weight is set through an object initializer, since this constructor takes only the
            // four control points.
            BezierSegment bezierSegment = new(segment.StartPoint, segment.StartTangent,
                segment.EndTangent, segment.EndPoint)
            {
                Weight = segment.Weight
            };
            path.Segments.Add(bezierSegment);
        }

        path.IsLoop = data.IsLoop;
        path.PathColor = new Color(data.PathColor.R, data.PathColor.G, data.PathColor.B, data.PathColor.A);

        return path;
    }
}

[System.Serializable]
public class SerializablePathData
{
    /// <summary>
    /// Renaming a field here changes its JSON key, and JSON written earlier no longer fills that
    /// field.
    /// </summary>
    public SerializablePathPoint[] Points;
    public SerializableSegment[] Segments;
    public bool IsLoop;
    public SerializableColor PathColor;
}

[System.Serializable]
public class SerializablePathPoint
{
    public Vector3 Position;
    public float Weight;
}

[System.Serializable]
public class SerializableSegment
{
    public Vector3 StartPoint;
    public Vector3 StartTangent;
    public Vector3 EndTangent;
    public Vector3 EndPoint;
    public float Weight;
}

[System.Serializable]
public class SerializableColor
{
    public float R;
    public float G;
    public float B;
    public float A;
}
