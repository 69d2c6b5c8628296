/*
 * Keeps a set of transforms clustered around a center point with a small particle simulation.
 * FixedUpdate advances velocities and offsets from the center, and Update blends between the last
 * two steps so motion looks smooth between physics ticks. Six lists are kept in step by index, so
 * adding, removing and clearing change all of them together. Objects enter at a random offset
 * within the radius and leave by explicit removal or when destroyed, and each change in count is
 * reported through OnStomachChanged.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class EaterBossStomach : MonoBehaviour
{
    [Header("Stomach Settings")]
    [SerializeField] private Transform _stomachCenter;
    [SerializeField] private float _stomachRadius = 5f;

    [Header("Cluster Settings")]
    [SerializeField] private float _attractionStrength = 3.0f;    // 원점으로의 끌림 강도
    [SerializeField] private float _repulsionStrength = 5.0f;     // 오브젝트 간 밀림 강도
    [SerializeField] private float _repulsionDistance = 1.0f;     // 밀림 시작 거리
    [SerializeField] private float _maxSpeed = 5f;               // 최대 이동 속도
    [SerializeField] private float _damping = 0.9f;              // 감속 계수

    /// <summary>
    /// Index i here matches index i in each of the lists below.
    /// </summary>
    private List<Transform> _clusterObjects = new List<Transform>();
    
    // 내부 상태 관리
    private readonly List<Vector3> _velocities = new(64);
    /// <summary>
    /// Filled for every object before any velocity changes, so all forces in one step come from the
    /// same snapshot.
    /// </summary>
    private readonly List<Vector3> _forceCache = new(64);
    /// <summary>
    /// Refreshed with offsets from the center at the start of each step, so the world position
    /// stored when an object is added is overwritten before it is read.
    /// </summary>
    private readonly List<Vector3> _positionCache = new(64);
    /// <summary>
    /// Update blends from these offsets toward the current ones.
    /// </summary>
    private readonly List<Vector3> _previousLocalPositions = new(64);
    private readonly List<Vector3> _currentLocalPositions = new(64);

    public event Action<int> OnStomachChanged;
    public Transform StomachCenter => _stomachCenter;

    private void Awake()
    {
        if (_stomachCenter == null)
        {
            // Without an assigned center, the cluster gathers around this object.
            _stomachCenter = transform;
        }
    }

    private void Update()
    {
        if (_stomachCenter == null || _clusterObjects.Count == 0) return;
        
        // Fraction of the fixed step that has passed since the last FixedUpdate. For example, with
        // a step of 0.02, Time.time 0.105 and fixedTime 0.1, alpha is 0.25, so objects are drawn a
        // quarter of the way from the previous offset to the current one.
        float alpha = (Time.time - Time.fixedTime) / Time.fixedDeltaTime;
        alpha = Mathf.Clamp01(alpha);

        for (int i = 0; i < _clusterObjects.Count; i++)
        {
            // The index checks skip an object if the lists ever fall out of step.
            if (_clusterObjects[i] != null && i < _previousLocalPositions.Count && i < _currentLocalPositions.Count)
            {
                Vector3 interpolated = Vector3.Lerp(_previousLocalPositions[i], _currentLocalPositions[i], alpha);
                // Offsets are added to the live center position, so moving the center carries the
                // whole cluster with it.
                _clusterObjects[i].position = _stomachCenter.position + interpolated;
            }
        }
    }
    
    private void FixedUpdate()
    {
        if (_stomachCenter == null || _clusterObjects.Count == 0) return;

        UpdateClusterPositions();
    }

    public void AddFoodHoldParent(Transform obj)
    {
        // Null and duplicate objects are ignored, and no event fires for them.
        if (obj == null || _clusterObjects.Contains(obj)) return;

        _clusterObjects.Add(obj);
        _velocities.Add(Vector3.zero);
        _forceCache.Add(Vector3.zero);
        _positionCache.Add(obj.position);

        // The 2D random point has z of zero. Previous and current are set to the same offset so
        // the first interpolation does not jump.
        Vector3 startOffset = UnityEngine.Random.insideUnitCircle * _stomachRadius;
        _previousLocalPositions.Add(startOffset);
        _currentLocalPositions.Add(startOffset);

        obj.position = _stomachCenter.position + startOffset;
        OnStomachChanged?.Invoke(_clusterObjects.Count);
    }

    public void RemoveFoodHoldParent(Transform obj)
    {
        int index = _clusterObjects.IndexOf(obj);
        // Removing an object that is not in the cluster does nothing.
        if (index < 0) return;
        
        RemoveAtIndex(index);
    }

    public void ClearStomach()
    {
        _clusterObjects.Clear();
        // The event fires once with zero before the lists are emptied.
        OnStomachChanged?.Invoke(0);
        
        _velocities.Clear();
        _forceCache.Clear();
        _positionCache.Clear();
        _previousLocalPositions.Clear();
        _currentLocalPositions.Clear();
    }

    private void UpdateClusterPositions()
    {
        int count = _clusterObjects.Count;

        for (int i = 0; i < count; i++)
        {
            if (i < _currentLocalPositions.Count)
            {
                // Copying current to previous first makes Update blend from the last step's result
                // toward the new one.
                _previousLocalPositions[i] = _currentLocalPositions[i];
            }
        }

        // The loop walks backwards so removing a destroyed object does not shift indexes not yet
        // visited. Decrementing count keeps the later loops in range.
        for (int i = count - 1; i >= 0; i--)
        {
            if (_clusterObjects[i] == null)
            {
                RemoveAtIndex(i);
                count--;
                continue;
            }
            
            // The step starts from the transform's actual position, which Update has set by
            // interpolation, rather than from the stored current offset.
            Vector3 localPos = _clusterObjects[i].position - _stomachCenter.position;
            _positionCache[i] = localPos;
        }

        // Calculate forces
        for (int i = 0; i < count; i++)
        {
            _forceCache[i] = CalculateLocalForce(i);
        }

        float dt = Time.fixedDeltaTime;
        for (int i = 0; i < count; i++)
        {
            Vector3 velocity = _velocities[i];
            velocity += _forceCache[i] * dt;

            // Speed Clamp
            float sqrMag = velocity.sqrMagnitude;
            if (sqrMag > _maxSpeed * _maxSpeed)
            {
                // With max speed 5 and velocity (6, 8), the magnitude is 10, so the velocity is
                // scaled by 0.5 to (3, 4).
                velocity *= _maxSpeed / Mathf.Sqrt(sqrMag);
            }

            // Damping
            velocity *= _damping;

            // Damping is applied after the clamp on every step. At 0.9, each step keeps 90 percent
            // of the speed.
            _velocities[i] = velocity;

            // The new offset uses the velocity that was just updated.
            Vector3 nextLocalPos = _positionCache[i] + velocity * dt;
            _currentLocalPositions[i] = nextLocalPos;
        }
    }

    private Vector3 CalculateLocalForce(int currentIndex)
    {
        Vector3 totalForce = Vector3.zero;
        Vector3 currentPos = _positionCache[currentIndex];

        // Attraction to Center
        totalForce += -currentPos * _attractionStrength;

        // The repulsion reach grows with the center's x scale. A scale of 2 with distance 1 gives
        // a reach of 2 and a squared reach of 4.
        float scaledRepulDist = _stomachCenter.localScale.x * _repulsionDistance;
        float squaredRepulDist = scaledRepulDist * scaledRepulDist;

        for (int i = 0; i < _positionCache.Count; i++)
        {
            if (i == currentIndex) continue;

            Vector3 otherPos = _positionCache[i];
            
            Vector3 diff = currentPos - otherPos;
            float squaredMag = diff.sqrMagnitude;

            // Pairs that are almost exactly on top of each other are skipped to avoid dividing by
            // zero, so those pairs do not push each other apart.
            if (squaredMag < squaredRepulDist && squaredMag > 0.000001f)
            {
                float dist = Mathf.Sqrt(squaredMag);
                // The push falls off linearly from full strength at zero distance to nothing at
                // the edge of the reach. At distance 0.5 within a reach of 2, the multiplier is
                // 0.75.
                float multiplier = (scaledRepulDist - dist) / scaledRepulDist;
                totalForce += (diff / dist) * _repulsionStrength * multiplier;
            }
        }

        return totalForce;
    }
    
    /// <summary>
    /// Removes one index from all six lists and reports the new count.
    /// </summary>
    private void RemoveAtIndex(int index)
    {
        _clusterObjects.RemoveAt(index);
        _velocities.RemoveAt(index);
        _forceCache.RemoveAt(index);
        _positionCache.RemoveAt(index);
        _previousLocalPositions.RemoveAt(index);
        _currentLocalPositions.RemoveAt(index);
        
        OnStomachChanged?.Invoke(_clusterObjects.Count);
    }
}
