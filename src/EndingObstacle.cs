/*
 * A pooled falling obstacle for the ending sequence that moves the same way on the server and on
 * clients. The spawner calls Initialize on the server right after taking the obstacle from the
 * pool. Initialize picks an entry of _endingObstacleData, sets the sprite and a collider traced
 * from the sprite's physics shape, and sends the fall parameters by SyncVar and ClientRpc. Each
 * FixedUpdate moves the obstacle by its x velocity and fall speed. Only the server returns it to
 * NetworkPoolManager, either below destroyY or when it touches an EndingRopePlayer, which receives
 * OnHit.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class EndingObstacle : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    private float _xVelocity;

    [Header("Obstacle Settings")]
    private float fallSpeed = 5f;
    [SerializeField] private float destroyY = -15f;

    [SerializeField] private GameObject hitEffectPrefab;

    /// <summary>사용 가능한 장애물 스프라이트 수</summary>
    public int SpriteCount => _endingObstacleData == null ? 0 : _endingObstacleData.Length;

    /// <summary>지정 인덱스의 FallSpeed 반환</summary>
    public float GetFallSpeed(int dataIndex) => _endingObstacleData[dataIndex].FallSpeed;

    // 동기화된 스프라이트/콜라이더 인덱스 (-1은 미설정 상태)
    [SyncVar(hook = nameof(OnDataIndexChanged))]
    private int _syncedDataIndex = -1;

    private SpriteRenderer spriteRenderer;
    private PolygonCollider2D polygonCollider;
    [SerializeField] private EndingObstacleData[] _endingObstacleData;
    /// <summary>
    /// _active gates all movement in FixedUpdate; Initialize, RpcStartFall and OnSpawned set it,
    /// and release or despawn clear it.
    /// </summary>
    private bool _active = false;
    
    private void Awake()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        polygonCollider = GetComponent<PolygonCollider2D>();
    }

    /// <summary>서버에서 클라이언트로 낙하 파라미터를 전송</summary>
    [ClientRpc]
    private void RpcStartFall(float speed, float xVelocity)
    {
        fallSpeed = speed;
        _xVelocity = xVelocity;
        _active = true;
    }

    /// <summary>
    /// EndingObstacleSpawner에서 풀에서 꺼낸 직후 호출. 스프라이트 + 동기화 + 낙하 시작 설정
    /// </summary>
    public void Initialize(Vector3 spawnPosition, int dataIndex, float fallSpeed)
    {
        var data = _endingObstacleData[dataIndex];

        this.fallSpeed = fallSpeed;
        _xVelocity = data.XVelocity;
        transform.position = spawnPosition;

        // SyncVar 변경 → ApplyData 호출
        _syncedDataIndex = dataIndex;
        // The SyncVar hook handles clients that receive the new index; this call applies the data
        // on the side that sets it.
        ApplyData(dataIndex);

        // 클라이언트에도 낙하 파라미터 전송
        RpcStartFall(fallSpeed, data.XVelocity);

        _active = true;
    }
    
    private void OnDataIndexChanged(int _, int newIndex)
    {
        ApplyData(newIndex);
    }

    private void ApplyData(int index)
    {
        // Out-of-range indices, including the unset -1, leave the current sprite and collider
        // unchanged.
        if (_endingObstacleData == null || index < 0 || index >= _endingObstacleData.Length) return;

        spriteRenderer.sprite = _endingObstacleData[index].Sprite;
        
        FitColliderToSprite();
    }

    private void FitColliderToSprite()
    {
        if (spriteRenderer.sprite == null) return;
        
        // The collider gets one path per physics shape of the sprite; a sprite with no shapes
        // leaves zero paths.
        polygonCollider.pathCount = spriteRenderer.sprite.GetPhysicsShapeCount();
        var shapePoints = new System.Collections.Generic.List<Vector2>();
        
        for (int i = 0; i < polygonCollider.pathCount; i++)
        {
            // One list is reused for every path, so it must be cleared before each shape is read
            // into it.
            shapePoints.Clear();
            spriteRenderer.sprite.GetPhysicsShape(i, shapePoints);
            polygonCollider.SetPath(i, shapePoints);
        }
    }
    
    public void OnSpawned()
    {
        _active = true;
    }
    
    public void OnDespawned()
    {
        _active = false;

        // Clearing _active stops movement, and when hitEffectPrefab is set the effect appears at
        // the obstacle's last position.
        if (hitEffectPrefab != null)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(hitEffectPrefab, transform.position);
        }
    }
    
    private void FixedUpdate()
    {
        if (!_active) return;

        // 서버는 모든 장애물을, 클라이언트는 모든 장애물을 로컬로 낙하시킴
        // (서버/클라이언트 모두 파라미터가 같으므로 같은 속도로 이동 → 위치 일치)
        var pos = transform.position;
        pos.x += _xVelocity * Time.fixedDeltaTime;
        pos.y -= fallSpeed * Time.fixedDeltaTime;
        transform.position = pos;

        // Only the server returns obstacles to the pool; clients keep moving their copy locally.
        if (NetworkServer.active && pos.y < destroyY)
        {
            _active = false;
            NetworkPoolManager.Release<EndingObstacle>(this);
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // 클라이언트는 충돌 판정 무시
        if (!NetworkServer.active) return;

        // GetComponentInParent lets a hit on any child collider of the rope player count.
        var rope = other.GetComponentInParent<EndingRopePlayer>();
        if (rope != null)
        {
            rope.OnHit();
            // Clearing _active before release stops any further movement of this instance.
            _active = false;
            NetworkPoolManager.Release<EndingObstacle>(this);
        }
    }
}
