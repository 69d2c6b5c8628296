using UnityEngine;

/// <summary>
/// Angle and rotation helpers for 2D directions (angles in degrees, counter-clockwise from +x).
/// </summary>
public static class VectorExtension
{
    public static float GetAngle(this Vector2 direction) => Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;

    public static float GetAngle(this Vector3 direction) => Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;

    /// <summary>The vector turned by degrees around the z axis.</summary>
    public static Vector2 RotateZ(this Vector2 vector, float degrees)
    {
        var rad = degrees * Mathf.Deg2Rad;
        var cos = Mathf.Cos(rad);
        var sin = Mathf.Sin(rad);
        return new Vector2(vector.x * cos - vector.y * sin, vector.x * sin + vector.y * cos);
    }

    public static Vector2 ToVector2(this Vector3 vector) => new(vector.x, vector.y);

    /// <summary>Whether b lies within range of a (Lower), or beyond it (Higher), without a square root.</summary>
    public static Compare SqrDistanceCheck(this Vector2 a, Vector2 b, float range) =>
        (a - b).sqrMagnitude <= range * range ? Compare.Lower : Compare.Higher;

    public static Compare SqrDistanceCheck(this Vector3 a, Vector3 b, float range) =>
        (a - b).sqrMagnitude <= range * range ? Compare.Lower : Compare.Higher;
}

/// <summary>
/// Where a distance falls against a range (SqrDistanceCheck): within it (Lower, read also as Same
/// and Small), or beyond it (Higher).
/// </summary>
public enum Compare
{
    Lower,
    Higher,
    Same = Lower,
    Small = Lower,
}
