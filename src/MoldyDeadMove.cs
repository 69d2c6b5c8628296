/*
 * Moves the parent boss each frame along a stored direction, at a speed picked from three values
 * by _moveSpeedRatio. The result is clamped inside WorldBound and handed to BossMove as the
 * destination. Initialize must run before any movement, and spawning or despawning clears that, so
 * a pooled instance stays still until it is initialized again.
 */
using UnityEngine;

public class MoldyDeadMove : MonoBehaviour, IPoolable
{
    private float _forwardMovementSpeed;
    private float _backwardMovementSpeed;
    private float _loopMovementSpeed;
    
    [SerializeField] private float _moveSpeedRatio;

    private Vector3 _movementDirection = Vector3.zero;
    
    private bool _isInitialized;

    private BossBase _bossBase;

    public void Initialize(float forwardMovementSpeed, float backwardMovementSpeed, float loopMovementSpeed, Vector3 movementDirection)
    {
        _forwardMovementSpeed = forwardMovementSpeed;
        _backwardMovementSpeed = backwardMovementSpeed;
        _loopMovementSpeed = loopMovementSpeed;
        
        // A zero direction normalizes to zero and gives no movement.
        _movementDirection = movementDirection.normalized;
        _isInitialized = true;
    }

    public void OnDespawned()
    {
        _isInitialized = false;
    }

    public void OnSpawned()
    {
        _isInitialized = false;
    }

    private void Awake()
    {
        _bossBase = GetComponentInParent<BossBase>();
    }

    private void Update()
    {
        // A ratio of exactly zero means no movement.
        if (_bossBase == null || _moveSpeedRatio == 0 || !_isInitialized) return;
        
        // A ratio ≤ 0 uses the forward speed and a positive ratio uses the backward speed. A
        // magnitude above 1 uses the loop speed instead.
        float moveSpeed = _moveSpeedRatio <= 0 ? _forwardMovementSpeed : _backwardMovementSpeed;
        if (Mathf.Abs(_moveSpeedRatio) > 1f)
        {
            moveSpeed = _loopMovementSpeed;
        }
        // The ratio also scales and signs the step. Ratio 0.5, backward speed 3 and deltaTime 0.02
        // move 0.03 units along the direction, and a negative ratio moves against it.
        var movement = _movementDirection * (moveSpeed * _moveSpeedRatio * Time.deltaTime);
        var nextPosition = transform.position + movement;
        nextPosition = WorldBound.Clamp(nextPosition, 2f);
        
        // The step starts from this object's position; the boss is placed there directly and is
        // also given the same point as its destination.
        _bossBase.transform.position = nextPosition;
        _bossBase.BossMove.SetDestination(nextPosition);
    }
}
