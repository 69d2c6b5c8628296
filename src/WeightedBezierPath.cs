using UnityEngine;
using System;
using System.Collections.Generic;

[System.Serializable]
public class BezierSegment
{
    [SerializeField] public Vector3 StartPoint;
    [SerializeField] public Vector3 StartTangent;
    [SerializeField] public Vector3 EndTangent;
    [SerializeField] public Vector3 EndPoint;
    [SerializeField] public float Weight = 1f;

    /// <summary>
    /// 생성자 - 두 점으로 세그먼트 생성
    /// </summary>
    /// <param name="start">시작점</param>
    /// <param name="end">끝점</param>
    public BezierSegment(Vector3 start, Vector3 end)
    {
        StartPoint = start;
        EndPoint = end;
        
        Vector3 direction = end - start;
        // Handles sit a third of the way along the chord from each end, so a two-point segment
        // starts as a straight line with evenly spaced control points.
        StartTangent = start + direction * 0.33f;
        EndTangent = end - direction * 0.33f;
    }
    
    /// <summary>
    /// Builds a segment that continues a previous one: when the previous end point matches this
    /// start within 0.01, the start handle mirrors the previous end handle so the join stays
    /// smooth.
    /// </summary>
    public BezierSegment(Vector3 start, Vector3 end, Vector3? previousEndTangent, Vector3? previousEndPoint)
    {
        StartPoint = start;
        EndPoint = end;
        
        // 이전 세그먼트가 있고, 연속성을 유지하는 경우에만 핸들 조정
        if (previousEndTangent.HasValue && previousEndPoint.HasValue && 
            Vector3.Distance(previousEndPoint.Value, start) < 0.01f)
        {
            // 이전 세그먼트의 끝점 핸들 방향을 반대로 설정하여 부드러운 연결
            Vector3 mirroredDirection = previousEndTangent.Value - previousEndPoint.Value;
            float distance = mirroredDirection.magnitude;
            // Same length, opposite direction: if the previous handle sits 2 units behind the
            // shared point, this one sits 2 units ahead of it. A zero-length previous handle gives
            // a handle on the start point itself.
            StartTangent = start - mirroredDirection.normalized * distance;
        }
        else
        {
            // 새로운 경로의 시작이면 기본 핸들 설정
            Vector3 direction = end - start;
            StartTangent = start + direction * 0.33f;
        }
        
        Vector3 direction2 = end - start;
        // The end handle always uses the default one-third rule, whatever happened to the start
        // handle.
        EndTangent = end - direction2 * 0.33f;
    }
    
    /// <summary>
    /// Takes all four control points as given, with no adjustment; used to rebuild segments with
    /// their saved handles.
    /// </summary>
    public BezierSegment(Vector3 start, Vector3 startTangent, Vector3 endTangent, Vector3 end)
    {
        StartPoint = start;
        StartTangent = startTangent;
        EndTangent = endTangent;
        EndPoint = end;
    }

    /// <summary>
    /// 세그먼트의 특정 시간(0~1)에서의 위치를 계산
    /// </summary>
    /// <param name="t">0 ~ 1 사이의 시간 값</param>
    /// <returns>해당 시간에서의 위치</returns>
    public Vector3 GetPointAtTime(float t)
    {
        // Cubic Bernstein form with weights (1-t)^3, 3(1-t)^2 t, 3(1-t) t^2 and t^3. These add up
        // to 1, so t=0 gives StartPoint and t=1 gives EndPoint.
        float u = 1 - t;
        float tt = t * t;
        float uu = u * u;
        float uuu = uu * u;
        float ttt = tt * t;

        Vector3 point = uuu * StartPoint;
        point += 3 * uu * t * StartTangent;
        point += 3 * u * tt * EndTangent;
        point += ttt * EndPoint;

        return point;
    }
    
    /// <summary>
    /// 주어진 위치에 가장 가까운 곡선 상의 위치를 찾아 파라미터 t를 반환
    /// </summary>
    /// <param name="point">찾고자 하는 위치</param>
    /// <param name="iterations">반복 횟수</param>
    /// <returns>곡선 상에서 가장 가까운 지점의 t 값 (0~1)</returns>
    public float GetClosestPointParameter(Vector3 point, int iterations = 5)
    {
        // 이분 탐색 방식으로 근사적으로 가장 가까운 t 찾기
        float lowT = 0f;
        float highT = 1f;
        
        for (int i = 0; i < iterations; i++)
        {
            float midT = (lowT + highT) * 0.5f;
            float offsetT = (lowT + midT) * 0.5f;
            float offsetT2 = (midT + highT) * 0.5f;
            
            Vector3 posLow = GetPointAtTime(offsetT);
            Vector3 posHigh = GetPointAtTime(offsetT2);
            
            float distLow = Vector3.Distance(point, posLow);
            float distHigh = Vector3.Distance(point, posHigh);
            
            if (distLow < distHigh)
            {
                highT = midT;
            }
            else
            {
                lowT = midT;
            }
        }
        
        // Returns the midpoint of the last interval, so the result never reaches exactly 0 or 1.
        return (lowT + highT) * 0.5f;
    }
    
    /// <summary>
    /// 세그먼트의 근사 길이를 계산
    /// </summary>
    /// <returns>세그먼트의 근사 길이</returns>
    internal float GetLength()
    {
        // Uses 30 chords. The sum of chord lengths is always a little less than the true arc
        // length, and less so on flatter curves.
        const int segments = 30;
        float length = 0f;
        Vector3 prevPoint = StartPoint;
        
        for (int i = 1; i <= segments; i++)
        {
            float t = i / (float)segments;
            Vector3 currentPoint = GetPointAtTime(t);
            length += Vector3.Distance(prevPoint, currentPoint);
            prevPoint = currentPoint;
        }
        
        return length;
    }
    
    /// <summary>
    /// 세그먼트 상의 주어진 길이에 해당하는 t 값을 반환
    /// </summary>
    /// <param name="distance">찾고자 하는 길이</param>
    /// <returns>길이에 해당하는 t 값</returns>
    public float GetTAtDistance(float distance)
    {
        float segmentLength = GetLength();
        // Distances outside [0, length] clamp to the ends, so the loop below never sees a
        // zero-length segment when distance is positive.
        if (distance <= 0f) return 0f;
        if (distance >= segmentLength) return 1f;
        
        // 근사 방식으로 주어진 거리에 해당하는 t 찾기
        const int segments = 30;
        float accumulatedLength = 0f;
        Vector3 prevPoint = StartPoint;
        
        for (int i = 1; i <= segments; i++)
        {
            float t = i / (float)segments;
            Vector3 currentPoint = GetPointAtTime(t);
            float segmentDistance = Vector3.Distance(prevPoint, currentPoint);
            
            if (accumulatedLength + segmentDistance >= distance)
            {
                // 이 구간 내에서 추가 접근
                float remainingDistance = distance - accumulatedLength;
                float ratio = remainingDistance / segmentDistance;
                // Example: distance falls 40% of the way through chord 5 of 30, so t = 4/30 +
                // 0.4/30 ≈ 0.147.
                return (i - 1) / (float)segments + ratio / segments;
            }
            
            accumulatedLength += segmentDistance;
            prevPoint = currentPoint;
        }
        
        return 1f;
    }
}

[System.Serializable]
public class WeightedBezierPath
{
    [SerializeField] public List<BezierPathPoint> Points = new List<BezierPathPoint>();
    [SerializeField] public List<BezierSegment> Segments = new List<BezierSegment>();
    [SerializeField] public Color PathColor = Color.white;
    [SerializeField] public bool IsLoop;
    /// <summary>
    /// This is the sum of segment weights, kept current by RecalculateWeights.
    /// GetClosestTimeToPosition measures by arc length, not by this sum.
    /// </summary>
    [SerializeField] public float TotalWeight;

    public int PointCount => Points.Count;
    public int SegmentCount => Segments.Count;

    /// <summary>
    /// 🔧 의도적으로 새로운 Point를 추가 (Tangent 위치도 자동으로 재계산됨)
    /// </summary>
    public void AddPoint(Vector3 position)
    {
        // 중복 검사 - 기존 점들과 너무 가까우면 추가하지 않음
        if (HasPointAtPosition(position, 1f))
        {
            Debug.LogWarning($"Point already exists at position {position}. Skipping add operation.");
            return;
        }
        
        // 새로운 위치가 기존 포인트들과 충분히 떨어져 있는지 확인
        Vector3 validPosition = GetValidPointPosition(position);
        
        BezierPathPoint newPoint = new BezierPathPoint(validPosition);
        Points.Add(newPoint);
        RebuildSegments();
    }
    
    /// <summary>
    /// 해당 위치에 이미 점이 있는지 확인
    /// </summary>
    private bool HasPointAtPosition(Vector3 position, float tolerance = 0.1f)
    {
        foreach (var point in Points)
        {
            if (Vector3.Distance(point.Position, position) < tolerance)
            {
                return true;
            }
        }
        return false;
    }
    
    /// <summary>
    /// 새로운 포인트가 기존 포인트들과 충분히 떨어져 있도록 위치를 조정
    /// </summary>
    private Vector3 GetValidPointPosition(Vector3 desiredPosition, float minDistance = 1f)
    {
        if (Points.Count == 0)
        {
            return desiredPosition;
        }
        
        Vector3 validPosition = desiredPosition;
        int maxAttempts = 10;
        int attempts = 0;
        
        while (attempts < maxAttempts)
        {
            bool tooClose = false;
            
            // 모든 기존 포인트와의 거리 확인
            foreach (var point in Points)
            {
                if (Vector3.Distance(validPosition, point.Position) < minDistance)
                {
                    tooClose = true;
                    break;
                }
            }
            
            if (!tooClose)
            {
                return validPosition;
            }
            
            // 더 멀리 떨어진 위치 시도
            attempts++;
            
            // 마지막 점을 기준으로 방향성 있는 오프셋 시도
            if (Points.Count > 0)
            {
                Vector3 lastPointPos = Points[Points.Count - 1].Position;
                Vector3 direction = (validPosition - lastPointPos).normalized;
                
                // 방향이 너무 작으면 기본 방향 사용
                if (direction.magnitude < 0.01f)
                {
                    direction = new Vector3(1, 0, 0);
                }
                
                validPosition = lastPointPos + direction * minDistance;
            }
        }
        
        return validPosition;
    }

    /// <summary>
    /// 🔧 패스 편집을 위해 의도적으로 Point만 추가 (Tangent 위치는 기존 제어점들을 보존)
    /// </summary>
    public void AddPointPreservingHandles(Vector3 position)
    {
        // 중복 검사
        if (HasPointAtPosition(position, 1f))
        {
            Debug.LogWarning($"Point already exists at position {position}. Skipping add operation.");
            return;
        }
        
        // 새로운 위치가 기존 포인트들과 충분히 떨어져 있는지 확인
        Vector3 validPosition = GetValidPointPosition(position);
        
        if (Points.Count == 0)
        {
            // 첫 번째 포인트는 그냥 추가
            BezierPathPoint newPoint = new BezierPathPoint(validPosition);
            Points.Add(newPoint);
            return;
        }

        // With one existing point there are no segments or handles to keep, so a plain rebuild is
        // enough.
        if (Points.Count == 1)
        {
            // 두 번째 포인트가 추가될 때
            BezierPathPoint newPoint = new BezierPathPoint(validPosition);
            Points.Add(newPoint);
            RebuildSegments();
            return;
        }

        // 기존 세그먼트들의 제어점 위치 정보를 저장 (절대 위치로)
        List<(int index, Vector3 startTangent, Vector3 endTangent)> preservedTangents = new List<(int, Vector3, Vector3)>();
        
        // 각 세그먼트의 기존 제어점 위치를 저장
        for (int i = 0; i < Segments.Count; i++)
        {
            BezierSegment segment = Segments[i];
            preservedTangents.Add((
                i,
                segment.StartTangent,  // 절대 위치로 저장
                segment.EndTangent
            ));
        }
        
        // 마지막 세그먼트가 있다면 그 세그먼트의 EndTangent도 보존 (새로운 세그먼트 생성 시 참조용)
        Vector3? lastEndTangent = null;
        Vector3? lastEndPoint = null;
        if (Segments.Count > 0)
        {
            // Reads the old last segment before the rebuild, which reuses saved handles by index.
            BezierSegment lastSegment = Segments[Segments.Count - 1];
            lastEndTangent = lastSegment.EndTangent;
            lastEndPoint = lastSegment.EndPoint;
        }

        // Point 추가
        BezierPathPoint point = new BezierPathPoint(validPosition);
        Points.Add(point);
        
        // 세그먼트를 재구성하되 제어점은 보존 (절대 위치 기반)
        RebuildSegments();
        
        // 보존된 제어점들을 다시 적용 (경로 시작 부분만, 마지막은 새로 연결되므로 제외)
        int preservedCount = Math.Min(preservedTangents.Count, Segments.Count - (IsLoop ? 2 : 1));
        for (int i = 0; i < preservedCount; i++)
        {
            var preserved = preservedTangents[i];
            if (preserved.index < Segments.Count)
            {
                BezierSegment segment = Segments[preserved.index];
                // 보존된 제어점을 그대로 사용
                segment.StartTangent = preserved.startTangent;
                segment.EndTangent = preserved.endTangent;
                Segments[preserved.index] = segment;
            }
        }
        
        // 새로 추가된 마지막 세그먼트의 StartTangent를 기존 마지막 세그먼트의 EndTangent 방향으로 설정
        if (!IsLoop && Segments.Count > preservedTangents.Count && lastEndTangent.HasValue && lastEndPoint.HasValue)
        {
            BezierSegment newSegment = Segments[Segments.Count - 1];
            
            // 이전 세그먼트의 끝점 핸들 방향을 반대로 설정하여 부드러운 연결
            Vector3 mirroredDirection = lastEndTangent.Value - lastEndPoint.Value;
            float distance = mirroredDirection.magnitude;
            newSegment.StartTangent = newSegment.StartPoint - mirroredDirection.normalized * distance;
            
            // EndTangent는 새 포인트 위치에 맞게 다시 계산
            Vector3 direction = newSegment.EndPoint - newSegment.StartPoint;
            newSegment.EndTangent = newSegment.EndPoint - direction * 0.33f;
            
            Segments[Segments.Count - 1] = newSegment;
        }
    }

    /// <summary>
    /// 🔧 의도적으로 Point를 제거 (다른 Point들의 Tangent 위치는 보존)
    /// </summary>
    public void RemovePoint(int index)
    {
        // Out-of-range indices do nothing. Handles are matched back to segments by index, so after
        // a removal the segments past the removed point take their neighbours' old handles.
        if (index >= 0 && index < Points.Count)
        {
            Points.RemoveAt(index);
            // 의도적으로 다른 Point들의 제어점 위치는 보존 (자동 재계산 안 함)
            RebuildSegments();
        }
    }

    /// <summary>
    /// Point의 위치를 업데이트하면서 관련된 제어점도 함께 이동
    /// </summary>
    public void UpdatePointPositionWithHandles(int pointIndex, Vector3 newPosition)
    {
        if (pointIndex < 0 || pointIndex >= Points.Count) return;

        Vector3 oldPosition = Points[pointIndex].Position;
        Vector3 movement = newPosition - oldPosition;

        // Point 위치 업데이트
        Points[pointIndex].Position = newPosition;

        // 이 지점에 연결된 세그먼트들의 제어점도 같이 이동
        for (int i = 0; i < Segments.Count; i++)
        {
            BezierSegment segment = Segments[i];
            bool needsUpdate = false;

            // 시작점이 이 지점인 경우
            if (Vector3.Distance(segment.StartPoint, oldPosition) < 0.01f)
            {
                segment.StartPoint = newPosition;
                segment.StartTangent += movement;
                needsUpdate = true;
            }

            // 끝점이 이 지점인 경우
            if (Vector3.Distance(segment.EndPoint, oldPosition) < 0.01f)
            {
                segment.EndPoint = newPosition;
                segment.EndTangent += movement;
                needsUpdate = true;
            }

            if (needsUpdate)
            {
                Segments[i] = segment;
            }
        }

        // 연결된 세그먼트들이 변경되므로 가중치 재계산
        RecalculateWeights();
    }

    /// <summary>
    /// 🔧 중요: 제어점 위치는 기본적으로 자동으로 재설정하지 않음.
    /// 오직 점의 위치만 변경되면 연결된 세그먼트만 새로 구성되고 
    /// 다른 세그먼트의 제어점 위치는 보존됨.
    /// </summary>
    public void RebuildSegments()
    {
        // 기존 제어점 위치들을 임시 저장
        List<(Vector3 startTangent, Vector3 endTangent)> existingTangents = new List<(Vector3, Vector3)>();
        for (int i = 0; i < Segments.Count; i++)
        {
            BezierSegment segment = Segments[i];
            existingTangents.Add((segment.StartTangent, segment.EndTangent));
        }
        
        Vector3? oldLastEndPoint = Segments.Count > 0 ? Segments[Segments.Count - 1].EndPoint : (Vector3?)null;
        Segments.Clear();
        if (Points.Count < 2) return;

        int segmentCount = IsLoop ? Points.Count : Points.Count - 1;
        
        Vector3? prevSegmentEndTangent = null;
        Vector3? prevSegmentEndPoint = null;
        
        for (int i = 0; i < segmentCount; i++)
        {
            BezierPathPoint startPoint = Points[i];
            // The modulo only matters for the closing segment of a loop, which ends back at
            // Points[0].
            BezierPathPoint endPoint = Points[(i + 1) % Points.Count];
            
            // 기존 제어점이 있는지 확인
            bool staleClosing = IsLoop && i == existingTangents.Count - 1 && segmentCount > existingTangents.Count
                && oldLastEndPoint.HasValue && Vector3.Distance(oldLastEndPoint.Value, Points[0].Position) < 0.01f;
            if (i < existingTangents.Count && !staleClosing)
            {
                // 기존 제어점을 사용
                BezierSegment segment = new BezierSegment(startPoint.Position, existingTangents[i].startTangent, existingTangents[i].endTangent, endPoint.Position)
                {
                    Weight = startPoint.Weight
                };
                Segments.Add(segment);
                
                prevSegmentEndTangent = segment.EndTangent;
                prevSegmentEndPoint = segment.EndPoint;
            }
            else
            {
                // 새로운 세그먼트 - 기본 방식으로 생성
                BezierSegment segment = new BezierSegment(startPoint.Position, endPoint.Position, prevSegmentEndTangent, prevSegmentEndPoint)
                {
                    Weight = startPoint.Weight
                };
                Segments.Add(segment);
                
                prevSegmentEndTangent = segment.EndTangent;
                prevSegmentEndPoint = segment.EndPoint;
            }
        }
        
        RecalculateWeights();
    }

    /// <summary>
    /// 경로의 총 가중치를 재계산
    /// </summary>
    public void RecalculateWeights()
    {
        TotalWeight = 0f;
        foreach (var segment in Segments)
        {
            TotalWeight += segment.Weight;
        }
    }

    /// <summary>
    /// 주어진 시간 t(0~1)에서의 경로 위치를 계산합니다.
    /// </summary>
    /// <param name="t">진행률 (0~1)</param>
    /// <returns>해당 시간에서의 월드 위치</returns>
    public Vector3 GetPositionAtTime(float t)
    {
        if (Segments.Count == 0) return Vector3.zero;
        
        t = Mathf.Clamp01(t);
        
        // 루프인 경우 t가 1이상이면 0으로 래핑
        if (IsLoop && t >= 1f)
        {
            t = 0f;
        }
        
        // 전체 경로 길이 계산
        float totalLength = 0f;
        foreach (var segment in Segments)
        {
            totalLength += segment.GetLength();
        }
        
        // 현재 t에 해당하는 경로 길이
        float currentLength = t * totalLength;
        
        // 경로에서 해당 길이에 있는 세그먼트와 t 값 찾기
        float accumulatedLength = 0f;
        for (int i = 0; i < Segments.Count; i++)
        {
            float segmentLength = Segments[i].GetLength();
            
            if (accumulatedLength + segmentLength >= currentLength)
            {
                // 이 세그먼트에서 위치 찾기
                float remainingLength = currentLength - accumulatedLength;
                float segmentT = Segments[i].GetTAtDistance(remainingLength);
                
                return Segments[i].GetPointAtTime(segmentT);
            }
            
            accumulatedLength += segmentLength;
        }
        
        // 마지막 포인트 반환
        return Segments[Segments.Count - 1].GetPointAtTime(1f);
    }

    /// <summary>
    /// 월드 위치에 가장 가까운 경로 상의 t 값을 계산합니다.
    /// </summary>
    /// <param name="worldPosition">검색할 월드 위치</param>
    /// <param name="iterations">정밀도를 위한 반복 횟수</param>
    /// <returns>경로 상 가장 가까운 지점의 t 값 (0~1)</returns>
    public float GetClosestTimeToPosition(Vector3 worldPosition, int iterations = 5)
    {
        if (Segments.Count == 0) return 0f;
        
        // 모든 세그먼트에 대해 가장 가까운 지점과 시간을 계산
        float bestDistance = float.MaxValue;
        float bestT = 0f;
        
        // Each segment's length is measured once, for the total and for the running sum below.
        var lengths = new float[Segments.Count];
        float totalLength = 0f;
        for (int i = 0; i < Segments.Count; i++)
        {
            lengths[i] = Segments[i].GetLength();
            totalLength += lengths[i];
        }
        float accumulatedLength = 0f;
        
        for (int i = 0; i < Segments.Count; i++)
        {
            BezierSegment segment = Segments[i];
            
            // 이 세그먼트 내에서 가장 가까운 매개변수 찾기
            float segmentT = segment.GetClosestPointParameter(worldPosition, iterations);
            Vector3 closestPoint = segment.GetPointAtTime(segmentT);
            
            // 이 점과 입력 위치의 거리 계산
            float distance = Vector3.Distance(worldPosition, closestPoint);
            
            // 가장 가까운 점을 찾았다면 업데이트
            if (distance < bestDistance)
            {
                bestDistance = distance;
                
                // 전체 경로 기준 시간으로 변환
                float globalT = totalLength > 0f ? (accumulatedLength + GetLengthToTime(segment, segmentT)) / totalLength : 0f;
                
                // 루프인 경우 0~1 범위로 래핑
                if (IsLoop)
                {
                    globalT = globalT % 1f;
                    if (globalT < 0) globalT += 1f;
                }
                else
                {
                    globalT = Mathf.Clamp01(globalT);
                }
                
                bestT = globalT;
            }
            
            // 다음 세그먼트를 위해 누적 길이 업데이트
            accumulatedLength += lengths[i];
        }
        
        return bestT;
    }

    private static float GetLengthToTime(BezierSegment segment, float t)
    {
        const int segments = 30;
        float length = 0f;
        Vector3 prevPoint = segment.StartPoint;
        for (int i = 1; i <= segments; i++)
        {
            float chordEnd = i / (float)segments;
            Vector3 currentPoint = segment.GetPointAtTime(chordEnd);
            float chord = Vector3.Distance(prevPoint, currentPoint);
            if (chordEnd >= t)
            {
                return length + chord * (t - (i - 1) / (float)segments) * segments;
            }
            length += chord;
            prevPoint = currentPoint;
        }
        return length;
    }

    /// <summary>
    /// 특정 세그먼트의 제어점을 직접 업데이트합니다.
    /// </summary>
    /// <param name="segmentIndex">수정할 세그먼트 인덱스</param>
    /// <param name="controlIndex">0=시작점, 1=끝점</param>
    /// <param name="newPosition">새로운 제어점 위치</param>
    public void UpdateSegmentControlPoint(int segmentIndex, int controlIndex, Vector3 newPosition)
    {
        if (segmentIndex < 0 || segmentIndex >= Segments.Count) return;
        
        BezierSegment segment = Segments[segmentIndex];
        if (controlIndex == 0)
        {
            segment.StartTangent = newPosition;
        }
        else if (controlIndex == 1)
        {
            segment.EndTangent = newPosition;
        }
    }

    /// <summary>
    /// 제어점을 커스터마이징하고 연결된 제어점들을 미러링 (Ctrl+드래그 기능)
    /// </summary>
    /// <param name="segmentIndex">수정할 세그먼트 인덱스</param>
    /// <param name="controlIndex">0=시작점, 1=끝점</param>
    /// <param name="newPosition">새로운 제어점 위치</param>
    public void UpdateSegmentControlPointWithMirroring(int segmentIndex, int controlIndex, Vector3 newPosition)
    {
        if (segmentIndex < 0 || segmentIndex >= Segments.Count) return;
        
        BezierSegment currentSegment = Segments[segmentIndex];
        
        // 1. 현재 수정할 제어점 업데이트 및 위치 저장
        Vector3 anchorPoint;
        if (controlIndex == 0)
        {
            // 시작점 제어점을 수정하는 경우
            anchorPoint = currentSegment.StartPoint;
            currentSegment.StartTangent = newPosition;
        }
        else
        {
            // 끝점 제어점을 수정하는 경우
            anchorPoint = currentSegment.EndPoint;
            currentSegment.EndTangent = newPosition;
        }
        
        // 2. 연결된 제어점 수정 (미러링)
        MirrorConnectedHandle(segmentIndex, controlIndex, anchorPoint, newPosition);
    }
    
    /// <summary>
    /// 연결된 제어점을 찾아서 미러링 적용
    /// </summary>
    private void MirrorConnectedHandle(int segmentIndex, int controlIndex, Vector3 anchorPoint, Vector3 movedHandle)
    {
        // 앵커 점으로부터 제어점으로의 방향 벡터 계산
        Vector3 directionVector = movedHandle - anchorPoint;
        
        // 반대 방향 계산 (정규화 후 반대로)
        Vector3 mirroredDirection = -directionVector.normalized;
        
        if (controlIndex == 0) // 시작점 제어점을 수정한 경우
        {
            // 이전 세그먼트의 끝점 제어점 찾기
            int prevSegmentIndex = segmentIndex - 1;
            
            // 루프 모드에서 첫 번째 세그먼트인 경우, 마지막 세그먼트가 이전 세그먼트
            if (IsLoop && segmentIndex == 0)
            {
                prevSegmentIndex = Segments.Count - 1;
            }
            
            // 이전 세그먼트가 존재하는지 확인
            if (prevSegmentIndex >= 0 && prevSegmentIndex < Segments.Count)
            {
                BezierSegment prevSegment = Segments[prevSegmentIndex];
                
                // 두 세그먼트가 실제로 연결되어 있는지 확인 (같은 지점인지)
                if (Vector3.Distance(prevSegment.EndPoint, anchorPoint) < 0.01f)
                {
                    // 반대 방향으로 제어점 설정
                    float originalMagnitude = Vector3.Distance(prevSegment.EndTangent, anchorPoint);
                    prevSegment.EndTangent = anchorPoint + mirroredDirection * originalMagnitude;
                    Segments[prevSegmentIndex] = prevSegment;
                }
            }
        }
        else // 끝점 제어점을 수정한 경우
        {
            // 다음 세그먼트의 시작점 제어점 찾기
            int nextSegmentIndex = segmentIndex + 1;
            
            // 루프 모드에서 마지막 세그먼트인 경우, 첫 번째 세그먼트가 다음 세그먼트
            if (IsLoop && segmentIndex == Segments.Count - 1)
            {
                nextSegmentIndex = 0;
            }
            
            // 다음 세그먼트가 존재하는지 확인
            if (nextSegmentIndex >= 0 && nextSegmentIndex < Segments.Count)
            {
                BezierSegment nextSegment = Segments[nextSegmentIndex];
                
                // 두 세그먼트가 실제로 연결되어 있는지 확인 (같은 지점인지)
                if (Vector3.Distance(nextSegment.StartPoint, anchorPoint) < 0.01f)
                {
                    // 반대 방향으로 제어점 설정
                    float originalMagnitude = Vector3.Distance(nextSegment.StartTangent, anchorPoint);
                    nextSegment.StartTangent = anchorPoint + mirroredDirection * originalMagnitude;
                    Segments[nextSegmentIndex] = nextSegment;
                }
            }
        }
    }
}
