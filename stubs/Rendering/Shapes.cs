// Stand-in for UnityEngine.U2D sprite shapes and UnityEngine.Splines: sprite-shape points held as set, nothing drawn.
using System.Collections.Generic;

namespace UnityEngine.U2D
{
    /// <summary>
    /// U2D splines keep inserted points with their tangents and modes, and RefreshSpriteShape
    /// builds no shape.
    /// </summary>
    public enum ShapeTangentMode { Linear = 0, Continuous = 1, Broken = 2 }

    public class Spline
    {
        struct Point { public Vector3 position, left, right; public ShapeTangentMode mode; }
        readonly List<Point> _points = new();

        public void Clear() => _points.Clear();
        public void InsertPointAt(int index, Vector3 point) => _points.Insert(index, new Point { position = point });
        public void SetTangentMode(int index, ShapeTangentMode mode) { var p = _points[index]; p.mode = mode; _points[index] = p; }
        public void SetLeftTangent(int index, Vector3 tangent) { var p = _points[index]; p.left = tangent; _points[index] = p; }
        public void SetRightTangent(int index, Vector3 tangent) { var p = _points[index]; p.right = tangent; _points[index] = p; }
    }

    public class SpriteShapeController : MonoBehaviour
    {
        public Spline spline { get; } = new Spline();
        public void RefreshSpriteShape() { }
    }

    public class SpriteShapeRenderer : Renderer { }
}

namespace UnityEngine.Splines
{
    // With no spline asset a spline has no knots: length zero, evaluated at the origin.
    public class Spline
    {
        public float GetLength() => 0f;
    }

    public class SplineContainer : MonoBehaviour
    {
        public Spline Spline { get; set; } = new Spline();
    }

    public static class SplineUtility
    {
        public static Vector3 EvaluatePosition(Spline spline, float t) => Vector3.zero;
        public static Vector3 EvaluateTangent(Spline spline, float t) => Vector3.zero;
    }
}
