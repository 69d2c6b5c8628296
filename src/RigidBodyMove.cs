using UnityEngine;

/// <summary>
/// Moves a Rigidbody2D toward a destination each Update by setting its velocity, snapping onto the
/// point once it is within one frame's travel.
/// </summary>
public class RigidBodyMove : MonoBehaviour
{
    private Rigidbody2D _rigidbody2D;
    
    /// <summary>
    /// Rigidbody2D 컴포넌트입니다.
    /// </summary>
    public Rigidbody2D Rigidbody2D => _rigidbody2D;
    
    private Vector3 _destination = Vector3.zero;
    private float _speed = 5f;
    private bool _isStopped = false;
    
    /// <summary>
    /// 이동 정지 상태 여부입니다.
    /// </summary>
    public bool IsStopped
    {
        get => _isStopped;
        set
        {
            // Setting either value resets the destination to the current position, so un-stopping
            // never resumes the old path.
            _destination = transform.position;
            _isStopped = value;
            // Kinematic while stopped so collisions cannot push the body; Dynamic again when
            // released.
            _rigidbody2D.bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic;
            if (value)
            {
                _rigidbody2D.linearVelocity = Vector2.zero;
            }
        }
    }

    /// <summary>
    /// 목적지까지 남은 거리입니다.
    /// </summary>
    public float remainingDistance => Vector2.Distance(transform.position, GetCurrentDestination());

    /// <summary>
    /// 현재 목적지 위치입니다.
    /// </summary>
    public Vector3 destination => _destination;

    /// <summary>
    /// 이동 속도입니다.
    /// </summary>
    public float speed
    {
        get => _speed;
        set => _speed = value;
    }

    /// <summary>
    /// 현재 속도입니다.
    /// </summary>
    public Vector2 velocity;

    /// <summary>
    /// Re-enabling starts from rest at the current position, undoing the Kinematic state left by
    /// OnDisable.
    /// </summary>
    private void OnEnable()
    {
        _destination = transform.position;
        _rigidbody2D.linearVelocity = Vector2.zero;
        _rigidbody2D.bodyType = RigidbodyType2D.Dynamic;
    }

    private void OnDisable()
    {
        _rigidbody2D.bodyType = RigidbodyType2D.Kinematic;
        _rigidbody2D.linearVelocity = Vector2.zero;
    }

    private void Awake()
    {
        _rigidbody2D = GetComponent<Rigidbody2D>();
        // Rigidbody가 회전하지 않도록 고정합니다.
        _rigidbody2D.constraints = RigidbodyConstraints2D.FreezeRotation;
        // Top-down movement: without zero gravity the body would fall while velocity is being set.
        _rigidbody2D.gravityScale = 0f;
        _rigidbody2D.linearVelocity = Vector2.zero;
    }

    private void Start()
    {
        // 처음 오브젝트를 시작하면, Transform의 위치를 목적지로 지정하고 같은 위치에 머무릅니다.
        _destination = transform.position;
    }
    
    /// <summary>
    /// 이동할 목적지 위치를 지정합니다.
    /// </summary>
    /// <param name="destination">목적지 좌표(z는 0으로 설정됨)</param>
    public void SetDestination(Vector3 destination)
    {
        _destination = destination;
        _destination.z = 0f; // 2D 평면이므로 z는 0
        
        // 목적지와 현재 위치가 거의 같으면 즉시 정지합니다.
        Vector3 toDestination = _destination - transform.position;
        toDestination.z = 0f;
        
        // 0.01 is a squared distance, so this stops at under 0.1 units away.
        if (toDestination.sqrMagnitude < 0.01f)
        {
            _rigidbody2D.linearVelocity = Vector2.zero;
            velocity = Vector2.zero;
        }
    }
    
    private Vector3 GetCurrentDestination()
    {
        return _destination;
    }

    private void Update()
    {
        // Velocity is zeroed every frame while stopped, in case anything else set it.
        if (IsStopped)
        {
            _rigidbody2D.linearVelocity = Vector2.zero;
            return;
        }

        Vector3 currentPosition = transform.position;
        // The destination also has z 0, so the distance and direction use x and y only.
        currentPosition.z = 0f; // 2D 평면이므로 z는 항상 0

        Vector3 destinationPosition = GetCurrentDestination();
        Vector3 vectorToTarget = destinationPosition - currentPosition;
        float distance = vectorToTarget.magnitude;
        
        // 한 프레임 동안 이동할 수 있는 최대 거리
        float maxDistanceThisFrame = _speed * Time.deltaTime;

        // 남은 거리가 한 프레임 이동 거리보다 짧거나 같으면 목적지에 도착한 것으로 간주
        if (distance <= maxDistanceThisFrame)
        {
            // Rigidbody의 속도를 0으로 만들고 목적지 위치로 강제로 이동
            _rigidbody2D.linearVelocity = Vector2.zero;
            _rigidbody2D.MovePosition(destinationPosition);
            velocity = Vector2.zero;
        }
        else
        {
            // 2D 평면이므로 x, y만 정상적으로 계산됨 (z는 항상 0)
            Vector3 direction = vectorToTarget / distance;
            
            // NaN 방지: 만약 direction이 NaN이면 0으로 대체
            if (distance == 0f)
            {
                direction = Vector3.zero;
            }
            
            _rigidbody2D.linearVelocity = direction * _speed;
            // The public velocity field mirrors what was applied, for readers of this component.
            velocity = _rigidbody2D.linearVelocity; // 현재 속도를 velocity에 기록
        }
    }

    private void OnDrawGizmosSelected()
    {
        // _rigidbody2D is only assigned in Awake, so gizmos are skipped outside play mode.
        if (!Application.isPlaying)
        {
            return;
        }

        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(_destination, 0.1f);
        Gizmos.DrawLine(transform.position, _destination);
    }
}
