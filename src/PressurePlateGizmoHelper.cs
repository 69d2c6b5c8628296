/*
 * Draws a closed ring of equal straight segments around center by repeatedly rotating a radius
 * vector about normal, scaling each point's height offset by YRatio to flatten it.
 */
using UnityEngine;

public static class PressurePlateGizmoHelper
{
    public static void DrawWireArc2(Vector3 center, Vector3 normal, float angle, float radius, int segments, float YRatio = 1f)
    {
        Vector3 from = Vector3.right * radius; // X축 방향으로 설정
        Quaternion q = Quaternion.AngleAxis(360f / segments, normal);

        Vector3 prevPoint = center + from;
        prevPoint.y = center.y + (prevPoint.y - center.y) * YRatio;

        for (int i = 0; i < segments; i++) // 360도 회전
        {
            Vector3 to = q * from;
            Vector3 nextPoint = center + to;
            // For example, a YRatio of 0.5 halves each point's vertical distance from center, and
            // x and z are untouched.
            nextPoint.y = center.y + (nextPoint.y - center.y) * YRatio;

            Gizmos.DrawLine(prevPoint, nextPoint);

            prevPoint = nextPoint;
            from = to;
        }
    }
}
