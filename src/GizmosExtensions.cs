using UnityEngine;

/// <summary>Gizmo shapes for the top-down view.</summary>
public static class GizmosExtensions
{
    /// <summary>
    /// Draws an arc of angle degrees and radius around center, starting at direction and turning
    /// counter-clockwise in segments steps, squashed vertically by yRatio (the ground's
    /// perspective).
    /// </summary>
    public static void DrawWireArc2(Vector3 center, Vector3 direction, float angle, float radius, float segments,
        float yRatio)
    {
        var steps = Mathf.Max(1, Mathf.RoundToInt(segments));
        var start = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        Vector3 Point(int i)
        {
            var a = (start + angle * i / steps) * Mathf.Deg2Rad;
            return center + new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius * yRatio, 0f);
        }

        for (var i = 0; i < steps; i++) Gizmos.DrawLine(Point(i), Point(i + 1));
    }
}
