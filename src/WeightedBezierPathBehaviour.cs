using UnityEngine;

/// <summary>
/// Scene wrapper that owns a path and answers speed and time queries along it. The progress values
/// it returns are length-based, matching GetPositionAtTime.
/// </summary>
public class WeightedBezierPathBehaviour : MonoBehaviour
{
    [Header("Path Settings")]
    [SerializeField] private WeightedBezierPath _path = new WeightedBezierPath();
    
    [Header("Movement Visualization")]
    [SerializeField] private float _movementSpeed = 5f;
    [SerializeField] private float _currentTime = 0f;
    [SerializeField] private bool _autoUpdateTime = false;
    [SerializeField] private bool _showCurrentPosition = true;
    
    public WeightedBezierPath Path => _path;
    
    /// <summary>
    /// 의도적으로 새 포인트를 추가 - Tangent 위치 보존
    /// </summary>
    /// <param name="worldPosition">추가할 월드 위치</param>
    public void AddPathPointPreservingHandles(Vector3 worldPosition)
    {
        _path.AddPointPreservingHandles(worldPosition);
    }

    /// <summary>
    /// 포인트의 위치를 업데이트하면서 관련된 제어점도 함께 이동
    /// </summary>
    public void UpdatePathPointPosition(int index, Vector3 newWorldPosition)
    {
        _path.UpdatePointPositionWithHandles(index, newWorldPosition);
    }
    
    /// <summary>
    /// 특정 속도로 이동 시 특정 시간 경과 후의 진행률(t)을 계산
    /// </summary>
    /// <param name="speed">이동 속도 (월드 단위/초)</param>
    /// <param name="time">경과 시간 (초)</param>
    /// <returns>경로 진행률 (0~1)</returns>
    public float GetProgressAtSpeedAndTime(float speed, float time)
    {
        if (_path.Segments.Count == 0) return 0f;
        
        // 이동 거리 계산 (속도 * 시간)
        float distanceTraveled = speed * time;
        
        // 경로 전체 길이 계산 (근사치)
        float totalPathLength = GetApproximatePathLength();
        
        if (totalPathLength <= 0) return 0f;
        
        // 진행률 계산 (이동 거리 / 전체 경로 길이)
        float progress = distanceTraveled / totalPathLength;
        
        // 루프인 경우 0~1 범위로 래핑
        if (_path.IsLoop)
        {
            progress = progress % 1f;
            if (progress < 0) progress += 1f;
        }
        else
        {
            progress = Mathf.Clamp01(progress);
        }
        
        return progress;
    }
    
    /// <summary>
    /// 특정 속도로 이동 시 특정 시간 경과 후의 위치를 계산
    /// </summary>
    /// <param name="speed">이동 속도 (월드 단위/초)</param>
    /// <param name="time">경과 시간 (초)</param>
    /// <returns>계산된 위치</returns>
    public Vector3 GetPositionAtSpeedAndTime(float speed, float time)
    {
        float progress = GetProgressAtSpeedAndTime(speed, time);
        return _path.GetPositionAtTime(progress);
    }
    
    /// <summary>
    /// 주어진 진행률(t)에 해당하는 경로 위치를 반환
    /// </summary>
    /// <param name="t">경로 진행률 (0~1)</param>
    /// <returns>해당 진행률에서의 월드 위치</returns>
    public Vector3 GetPositionAtTime(float t)
    {
        return _path.GetPositionAtTime(t);
    }
    
    /// <summary>
    /// 경로의 근사 길이를 계산 (세그먼트를 여러 점으로 나누어 계산)
    /// </summary>
    /// <param name="subdivisions">각 세그먼트를 나눌 서브 분할 수</param>
    /// <returns>경로의 근사 길이</returns>
    public float GetApproximatePathLength(int subdivisions = 20)
    {
        if (_path.Segments.Count == 0) return 0f;
        
        float totalLength = 0f;
        
        // 각 세그먼트의 길이를 계산
        foreach (var segment in _path.Segments)
        {
            Vector3 prevPoint = segment.GetPointAtTime(0f);
            
            // 세그먼트를 여러 부분으로 나누어 근사값 계산
            for (int i = 1; i <= subdivisions; i++)
            {
                float t = i / (float)subdivisions;
                Vector3 currentPoint = segment.GetPointAtTime(t);
                
                totalLength += Vector3.Distance(prevPoint, currentPoint);
                prevPoint = currentPoint;
            }
        }
        
        return totalLength;
    }
    
    private void Update()
    {
        // 자동 시간 업데이트가 활성화된 경우
        if (_autoUpdateTime && Application.isPlaying)
        {
            _currentTime += Time.deltaTime;
        }
    }
    
    /// <summary>
    /// 실시간 시각화를 위한 월드 공간 현재 위치 확인 메서드
    /// </summary>
    /// <returns>현재 시간에 해당하는 위치</returns>
    public Vector3 GetCurrentPosition()
    {
        return GetPositionAtSpeedAndTime(_movementSpeed, _currentTime);
    }
    
    /// <summary>
    /// 현재 시간에 해당하는 경로 상의 진행률 반환
    /// </summary>
    /// <returns>경로 진행률 (0~1)</returns>
    public float GetCurrentProgress()
    {
        return GetProgressAtSpeedAndTime(_movementSpeed, _currentTime);
    }
    
    /// <summary>
    /// 현재 월드 위치에 가장 가까운 경로 상의 t 값을 계산합니다.
    /// </summary>
    /// <param name="worldPosition">검색할 월드 위치</param>
    /// <param name="iterations">정밀도를 위한 반복 횟수</param>
    /// <returns>경로 상 가장 가까운 지점의 t 값 (0~1)</returns>
    public float GetClosestTimeToPosition(Vector3 worldPosition, int iterations = 5)
    {
        return _path.GetClosestTimeToPosition(worldPosition, iterations);
    }

    internal float GetTotalLength()
    {
        if (_path.Segments.Count == 0) return 0f;
        
        float totalLength = 0f;
        
        // 각 세그먼트의 길이를 계산
        foreach (var segment in _path.Segments)
        {
            totalLength += segment.GetLength();
        }
        
        return totalLength;
    }
}
