/*
 * A circle at the transform position plus an offset, used for point, circle and boundary checks.
 * Setting Radius from code clamps it to at least 0, while values entered in the inspector are
 * clamped to at least 0.1 by OnValidate.
 */
using UnityEngine;

public class Obstacle : MonoBehaviour
{
    [SerializeField] private float _radius = 1f;
    [SerializeField] private Vector2 _offset = Vector2.zero;
    /// <summary>
    /// ~0 sets every bit, so by default all layers are included.
    /// </summary>
    [SerializeField] private LayerMask _obstacleLayer = ~0;

    public float Radius
    {
        get => _radius;
        set => _radius = Mathf.Max(0, value);
    }
    
    public Vector2 Center => (Vector2)(transform.position + (Vector3)_offset);
    
    public LayerMask ObstacleLayer => _obstacleLayer;

    public bool ContainsPoint(Vector2 point)
    {
        return Vector2.Distance(Center, point) <= _radius;
    }

    public bool OverlapsWith(Obstacle other)
    {
        if (other == null) return false;
        
        // Uses <=, so circles that only touch count as overlapping. Centres 3 apart with radii 1
        // and 2 overlap.
        return Vector2.Distance(Center, other.Center) <= (_radius + other._radius);
    }

    public bool OverlapsWith(Vector2 center, float radius)
    {
        return Vector2.Distance(Center, center) <= (_radius + radius);
    }

    public Vector2 GetClosestPointOnBounds(Vector2 point)
    {
        // A point exactly at the centre normalizes to the zero vector, so the result is the centre
        // itself.
        Vector2 directionFromCenter = (point - Center).normalized;
        return Center + (directionFromCenter * _radius);
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(transform.position + (Vector3)_offset, _radius);
        
        Gizmos.color = Color.black;
        Gizmos.DrawSphere(transform.position + (Vector3)_offset, 0.1f);
    }

    private void Reset()
    {
        _radius = 1f;
    }

    private void OnValidate()
    {
        _radius = Mathf.Max(0.1f, _radius);
    }
}
