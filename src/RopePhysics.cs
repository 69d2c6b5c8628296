using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A vine from its root (this transform) to a hand. While it grows, the path the hand travels is
/// laid down as points segmentLength apart, so it curls the way the hand went; when pulled back
/// (server), points go from the root end and the rest of the path slides back onto the root, so
/// the hand comes home along the same curve. The LineRenderer draws the path and the hand.
/// </summary>
public class RopePhysics : MonoBehaviour
{
    [SerializeField] private Transform handTransform;
    [SerializeField] private LineRenderer lineRenderer;
    [SerializeField] private float segmentLength = 0.1f;

    private readonly List<Vector2> _positions = new();

    public Transform HandTransform => handTransform;
    public LineRenderer LineRenderer => lineRenderer;
    public bool IsLengthIncrease { get; set; }
    public bool IsPullMode { get; set; }
    public Vector2 StartPos { get; set; }
    public int PositionCount => _positions.Count;
    public Vector2 LastRopeDirection { get; private set; } = Vector2.right;

    /// <summary>Starts the rope over from the root, one point long.</summary>
    public void ResetPositions()
    {
        _positions.Clear();
        StartPos = transform.position;
        _positions.Add(StartPos);
    }

    public void RemovePosition(int index)
    {
        if (index >= 0 && index < _positions.Count) _positions.RemoveAt(index);
    }

    /// <summary>Moves the hand (the held end) by delta.</summary>
    public void Move(Vector2 delta) => handTransform.position += (Vector3)delta;

    private void LateUpdate()
    {
        if (_positions.Count == 0) ResetPositions();
        Vector2 hand = handTransform.position;

        if (IsPullMode)
        {
            var shift = (Vector2)transform.position - _positions[0];
            for (var i = 0; i < _positions.Count; i++) _positions[i] += shift;
            hand = _positions[^1];
            handTransform.position = hand;
        }
        else if (IsLengthIncrease && Vector2.Distance(_positions[^1], hand) >= segmentLength)
        {
            _positions.Add(hand);
        }

        for (var i = _positions.Count - 1; i >= 0; i--)
        {
            var direction = hand - _positions[i];
            if (direction.sqrMagnitude < 0.0001f) continue;
            LastRopeDirection = direction.normalized;
            break;
        }

        if (!lineRenderer) return;
        lineRenderer.positionCount = _positions.Count + 1;
        for (var i = 0; i < _positions.Count; i++) lineRenderer.SetPosition(i, _positions[i]);
        lineRenderer.SetPosition(_positions.Count, hand);
    }
}
