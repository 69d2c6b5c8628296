/*
 * Runs a pooled projectile on the server: it travels in a line, bounces off the edges reported by
 * WorldBound, and explodes when a player is within range or its duration runs out. OnSpawned puts
 * it back in the uninitialized state, so Update does nothing until Init sets the direction, pushes
 * the springs and starts the timer. In the Move state, each server frame runs movement, the bounce
 * check, the player check and then the timer. Distances are measured with the vertical part
 * divided by YRatio, which turns range circles into ellipses.
 */
using Mirror;
using UnityEngine;

public class EaterBubble : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private float _duration = 5f;
    [SerializeField] private float _speed = 5f;
    [SerializeField] private float _detectionRange = 0.5f;
    [SerializeField] private float _boundDistance = 0f;
    [SerializeField] private float _floorAngle = 45f;
    
    /// <summary>
    /// Remembers which edge was bounced from, so the bubble reflects once per contact rather than
    /// every frame while it stays near the edge.
    /// </summary>
    private BoundType _lastBoundType;

    private SpringCollector _springCollector;
    private Vector3 _direction;
    private float _startAngle;
    
    private float _startTime = 0f;
    
    [SerializeField] private ParticleSystem _splitEffect;
    public float DetectionRange => _detectionRange;
    /// <summary>
    /// Cosine of the floor angle. At 45 degrees this is about 0.707.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    private EaterBubbleState _currentState;

    private enum EaterBubbleState
    {
        UnInitialized,
        Move,
        GrabPlayer,
        End,
    }
    
    private void Awake()
    {
        _springCollector = GetComponentInChildren<SpringCollector>();
    }
    
    public void Init(Vector3 direction, EaterBoss eaterBoss)
    {
        // The direction is normalized so travel speed depends only on _speed.
        _direction = direction.normalized;
        _springCollector.ResetAll();
        // The springs get a push at twice the travel speed along the direction, applied at the
        // current position.
        _springCollector.AddForceAll(_direction * (_speed * 2f), transform.position);
        _currentState = EaterBubbleState.Move;

        _startTime = Time.time;
    }

    public void OnDespawned()
    {
    }

    public void OnSpawned()
    {
        _currentState = EaterBubbleState.UnInitialized;
    }

    private void Update()
    {
        if (!NetworkServer.active) return;
        if(_currentState == EaterBubbleState.UnInitialized) return;
        if (_currentState == EaterBubbleState.Move)
        {
            Move();
            BoundCheck();
            CheckPlayer();

            // CheckPlayer may already have exploded the bubble. This guard stops a second
            // explosion and release in the same frame.
            if (_currentState == EaterBubbleState.Move)
                TimeCheck();
        }
    }
    
    
    private void TimeCheck()
    {
        // Time is counted from Init, not from spawn.
        if (Time.time - _startTime >= _duration)
        {
            Explode();
        }
    }
    
    [ClientRpc]
    private void RpcPlaySplitEffect()
    {
        _splitEffect.Play();
    }
    
    private void Explode()
    {
        // The state becomes End before release, so Update stops driving the bubble.
        _currentState = EaterBubbleState.End;
        RpcPlaySplitEffect();
        NetworkPoolManager.Release(this);
    }
    
    private void Move()
    {
        transform.position += _direction * (_speed * Time.deltaTime);
        
        Vector3 scale = transform.localScale;
        
        // The x scale is flipped to face the direction of travel. A purely vertical direction
        // leaves the scale as it is.
        if (_direction.x > 0)
        {
            scale.x = -Mathf.Abs(scale.x);
        }
        else if (_direction.x < 0)
        {
            scale.x = Mathf.Abs(scale.x);
        }
        
        transform.localScale = scale;
    }
    
    private BoundType GetBoundType(Vector2 normal)
    {
        // Each normal must lie within 0.1 degrees of an axis. A normal pointing up means the
        // bubble is above the edge, so it is the bottom bound. Diagonal normals return None.
        if (Vector2.Angle(normal, Vector2.up) < 0.1f)
            return BoundType.Bottom;
        else if (Vector2.Angle(normal, Vector2.down) < 0.1f)
            return BoundType.Top;
        else if (Vector2.Angle(normal, Vector2.left) < 0.1f)
            return BoundType.Right;
        else if (Vector2.Angle(normal, Vector2.right) < 0.1f)
            return BoundType.Left;
        else
            return BoundType.None;
    }
    
    private void BoundCheck()
    {
        
        Vector2 selfPosition = transform.position;
        Vector2 closestPoint = WorldBound.FindClosestEdgePoint(selfPosition);
        
        _startAngle = Mathf.Atan2(_direction.y, _direction.x) * Mathf.Rad2Deg;
        
        var toClosestPoint = closestPoint - selfPosition;
        
        // Dividing y by YRatio stretches vertical gaps. With a ratio of 0.707, a vertical gap of
        // 0.5 counts as about 0.707.
        toClosestPoint.y /= YRatio;
        
        if (toClosestPoint.magnitude <= _boundDistance)
        {
            Vector2 normal = (selfPosition - closestPoint).normalized;
            var boundType = GetBoundType(normal);
            
            // A bounce happens only on a different edge than the last one. Leaving the bound
            // distance resets the last edge to None, which allows the next bounce.
            if (_lastBoundType != boundType)
            {
                // A direction of (1, -1)/√2 reflected off the bottom normal (0, 1) becomes (1,
                // 1)/√2.
                Vector2 reflectDirection = Vector2.Reflect(_direction.normalized, normal);
                _startAngle = Mathf.Atan2(reflectDirection.y, reflectDirection.x) * Mathf.Rad2Deg;
            
                _direction = Quaternion.Euler(0, 0, _startAngle) * Vector3.right;
                
                // One extra step along the new direction moves the bubble away from the edge.
                transform.position += _direction * (_speed * Time.deltaTime);
            
                // The springs get a fresh push in the new direction after a bounce.
                _springCollector.AddForceAll(_direction * (_speed * 2f), transform.position);
                
                _lastBoundType = boundType;
            }
        }
        else
        {
            _lastBoundType = BoundType.None;
        }

        // This step runs every frame in addition to the step in Move.
        transform.position += _direction * (_speed * Time.deltaTime);
    }
    
    private void CheckPlayer()
    {
        var playerTargets = EntityManager.GetAttackTargetsInRange(EntityType.Player, _detectionRange, (Vector2)transform.position, YRatio, true, false, false);
        
        foreach (var entity in playerTargets)
        {
            // The first Player found triggers the explosion, and the loop stops.
            if (entity is Player)
            {
                Explode();
                break;
            }
        }
    }
    
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        
        // The red ellipse shows the player detection range and the yellow one shows the bounce
        // distance.
        GizmosExtensions.DrawWireArc2(transform.position, Vector3.forward, 360, _detectionRange, 20, YRatio);
        
        Gizmos.color = Color.yellow;
        
        GizmosExtensions.DrawWireArc2(transform.position, Vector3.forward, 360, _boundDistance, 20, YRatio);
    }
}
