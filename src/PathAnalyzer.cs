/*
 * Caches lookup tables for a path. AnalyzePath samples the path at resolution + 1 evenly spaced
 * times to fill an arc-length table, a curvature table and the total length. It then skips the
 * work until MarkDirty is called. The lookups only read these tables, so after a path change
 * MarkDirty and then AnalyzePath must run before the lookups reflect it.
 */
using UnityEngine;

/// <summary>
/// Bezier 경로의 특성을 분석하는 유틸리티 클래스
/// </summary>
[System.Serializable]
public class PathAnalyzer
{
    [SerializeField] private bool _enableAnalysis = true;
    [SerializeField] private int _analysisResolution = 100;

    private float[] _arcLengthTable;
    private float[] _curvatureTable;
    private float _totalLength;
    private bool _isDirty = true;

    public float TotalLength => _totalLength;
    public bool EnableAnalysis => _enableAnalysis;

    public void MarkDirty()
    {
        _isDirty = true;
    }

    public void AnalyzePath(WeightedBezierPath path)
    {
        // With analysis disabled the tables stay null and the lookups fall back to 0 or their
        // input. A path with no segments leaves the tables and the dirty flag as they were.
        if (!_enableAnalysis || !_isDirty || path.SegmentCount < 1) return;

        // 호의 길이 테이블 생성
        _arcLengthTable = BezierPathUtility.CreateArcLengthTable(path, _analysisResolution);

        // 곡률 테이블 생성
        _curvatureTable = new float[_analysisResolution + 1];
        Vector3 lastPos = path.GetPositionAtTime(0);
        _totalLength = 0;

        for (int i = 0; i <= _analysisResolution; i++)
        {
            float t = (float)i / _analysisResolution;
            Vector3 pos = path.GetPositionAtTime(t);

            // 길이 계산
            if (i > 0) _totalLength += Vector3.Distance(lastPos, pos);

            // 곡률 계산
            if (path.SegmentCount > 0)
            {
                // Example with 4 segments: t = 0.5 gives segment 2 at local 0. t = 1 floors to 4,
                // is capped to 3, and gives local 1.
                int segmentIndex = Mathf.Min(Mathf.FloorToInt(t * path.SegmentCount), path.SegmentCount - 1);
                var segment = path.Segments[segmentIndex];
                // Local parameter in [0,1] within the segment that contains global t; every sample
                // slot is filled.
                float segmentT = t * path.SegmentCount - segmentIndex;
                _curvatureTable[i] = BezierPathUtility.GetCurvature(
                    segment.StartPoint,
                    segment.StartTangent,
                    segment.EndTangent,
                    segment.EndPoint,
                    segmentT
                );
            }

            lastPos = pos;
        }

        _isDirty = false;
    }

    public float GetCurvatureAtTime(float t)
    {
        if (_curvatureTable == null || _curvatureTable.Length == 0) return 0;

        // Takes the nearest lower sample without interpolation: with 101 entries, t = 0.257 reads
        // entry 25. A t outside 0..1 is clamped to the ends.
        int index = Mathf.FloorToInt(t * (_curvatureTable.Length - 1));
        index = Mathf.Clamp(index, 0, _curvatureTable.Length - 1);
        return _curvatureTable[index];
    }

    public float GetUniformParameterAtTime(float uniformT)
    {
        // Before any analysis the input is returned unchanged, as if length were proportional to
        // time.
        if (_arcLengthTable == null) return uniformT;
        return BezierPathUtility.GetUniformParameter(_arcLengthTable, uniformT);
    }
}
