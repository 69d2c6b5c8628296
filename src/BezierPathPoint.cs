/*
 * Serializable path control point that pairs a position with a weight, which defaults to 1.
 */
using System;
using UnityEngine;

[Serializable]
public class BezierPathPoint
{
    [SerializeField] public Vector3 Position;
    [SerializeField] public float Weight = 1f;

    public BezierPathPoint(Vector3 pos)
    {
        Position = pos;
    }

    public BezierPathPoint(Vector3 pos, float w = 1f)
    {
        Position = pos;
        Weight = w;
    }
}
