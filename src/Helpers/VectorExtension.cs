using UnityEngine;

public static class VectorExtension
{
    /// <summary>The direction's angle in degrees, counter-clockwise from +x.</summary>
    public static float GetAngle(this Vector2 direction) => Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;

    public static float GetAngle(this Vector3 direction) => Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;

    /// <summary>The vector turned counter-clockwise by degrees around the z axis.</summary>
    public static Vector2 RotateZ(this Vector2 vector, float degrees)
    {
        var rad = degrees * Mathf.Deg2Rad;
        var cos = Mathf.Cos(rad);
        var sin = Mathf.Sin(rad);
        return new Vector2(vector.x * cos - vector.y * sin, vector.x * sin + vector.y * cos);
    }
}
