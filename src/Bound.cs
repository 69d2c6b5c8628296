using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// An axis-aligned box in world units that spawn zones cut into cells and draw random positions from.
/// </summary>
[Serializable]
public class Bound
{
    public Vector2 min;
    public Vector2 max;

    public Vector2 Center => (min + max) * 0.5f;
    public Vector2 Size => max - min;

    public void InitializeByCenterSize(Vector2 center, Vector2 size)
    {
        min = center - size * 0.5f;
        max = center + size * 0.5f;
    }

    public bool Contains(Bound other)
    {
        return other.min.x >= min.x && other.min.y >= min.y && other.max.x <= max.x && other.max.y <= max.y;
    }

    public Vector2 GetRandomPos()
    {
        return new Vector2(Random.Range(min.x, max.x), Random.Range(min.y, max.y));
    }

    public void DrawGizmos()
    {
        Gizmos.DrawWireCube(Center, Size);
    }

    public void DrawGizmos(Color color)
    {
        DrawGizmos(color, Vector3.one);
    }

    public void DrawGizmos(Color color, Vector3 scale)
    {
        Gizmos.color = color;
        Gizmos.DrawWireCube(Center * (Vector2)scale, Size * (Vector2)scale);
    }

    /// <summary>
    /// The bounds are taken to be of one size, so each is equally likely.
    /// </summary>
    public static Bound GetSameSizeRandomBound(List<Bound> bounds)
    {
        return bounds[Random.Range(0, bounds.Count)];
    }
}
