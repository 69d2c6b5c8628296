/*
 * Stores an optional target point for a transform and does no pathfinding. With no target set,
 * both destination properties fall back to the transform's current position. Velocity and path
 * status always return fixed values.
 */
using UnityEngine;
using UnityEngine.AI;

public class DestinationTracker
{
    private readonly Transform _transform;
    private Vector3? _directDestination = null;
    public bool HasDirectDestination => _directDestination.HasValue;
    public Vector3 DirectDestination => _directDestination ?? _transform.position;

    public bool IsStopped { get; set; } = false;
    public Transform Transform => _transform;
    public bool HasPath => HasDirectDestination;
    public Vector3 Destination => _directDestination ?? _transform.position;
    public Vector3 Velocity => Vector3.zero;
    public NavMeshPathStatus PathStatus => NavMeshPathStatus.PathComplete;
    public DestinationTracker(Transform transform)
    {
        _transform = transform;
    }

    public void SetDestination(Vector3 destination)
    {
        _directDestination = destination;
        // Setting a target also clears IsStopped, while ResetPath leaves IsStopped as it is.
        IsStopped = false;
    }

    public void ResetPath()
    {
        _directDestination = null;
    }
}
