/*
 * A 2D segment value with a midpoint, a unit normal, clamped closest-point projection, and exact
 * equality on both endpoints.
 */
using UnityEngine;

public struct LineSegment2D
{
    public Vector2 Start;
    public Vector2 End;

    public LineSegment2D(Vector2 start, Vector2 end)
    {
        Start = start;
        End = end;
    }

    public Vector2 Center => (Start + End) * 0.5f;
    /// <summary>
    /// Turns the direction (dx, dy) into (dy, -dx), a clockwise turn: Start (0,0) and End (1,0)
    /// give (0,-1). A zero-length segment gives a zero vector.
    /// </summary>
    public Vector2 Normal => new Vector2(End.y - Start.y, Start.x - End.x).normalized;

    public readonly Vector2 ClosestPoint(Vector2 point)
    {
        Vector2 d = End - Start;
        float lengthSqr = d.sqrMagnitude;
        if (lengthSqr == 0f) return Start;
        // t is the point's projection as a fraction of the segment, clamped so the result stays
        // between the endpoints. For segment (0,0)-(2,0) and point (3,1), t = 1.5 is clamped to 1,
        // giving (2,0).
        float t = Vector2.Dot(point - Start, d) / lengthSqr;
        t = Mathf.Clamp01(t);
        return Start + t * d;
    }

    public override bool Equals(object obj)
    {
        if (obj is LineSegment2D)
        {
            LineSegment2D other = (LineSegment2D)obj;
            return Start.Equals(other.Start) && End.Equals(other.End);
        }
        return false;
    }

    public override int GetHashCode()
    {
        return (17 * 23 + Start.GetHashCode()) * 23 + End.GetHashCode();
    }

    public static bool operator ==(LineSegment2D left, LineSegment2D right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(LineSegment2D left, LineSegment2D right)
    {
        return !left.Equals(right);
    }
}
