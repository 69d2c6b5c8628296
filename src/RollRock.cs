/*
 * A networked rolling rock that bounces off the world bounds while hopping at a fixed interval. On
 * the server, Update steers it with WallBound. GroundBound counts hops from the start time, and
 * each landing runs OnHitGround: area damage, camera shake, a ring of split bullets, and a warning
 * at the next landing point. That point is predicted by reflecting a straight path off the bound
 * edges. Clients get the heading, start time and rolling flag through RPCs and run only the hop
 * motion. When the roll time ends, the server spawns a rock item and returns the object to the
 * pool.
 */
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using CyvaVan.Data.Items;
using Mirror;
using System;
using System.Collections.Generic;
using ZLinq;
using UnityEngine;

public class RollRock : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField]
    private float _jumpHeight = 3f;
    [SerializeField]
    private float _jumpTime = 1f;
    [SerializeField]
    private float _secondRockDistance = 5f;
    [SerializeField]
    private int _secondRockCount = 4;
    [SerializeField]
    private float _secondRockAttackScale = 3f;
    [SerializeField]
    private float _secondRockAttackTime = 1f;
    [SerializeField]
    private float _force = 2f;
    private static readonly int IsRollingHash = Animator.StringToHash("isRolling");

    private Vector3 _direction;

    [SerializeField]
    private Transform _center;
    
    [SerializeField]
    private float _boundDistance;
    [SerializeField]
    private float _rollSpeed;
    [SerializeField]
    private float _rollTime;
    [SerializeField]
    private AnimationCurve _rollCurve;
    [SerializeField]
    private AnimationCurve _jumpCurve;
    [SerializeField]
    private Transform _jumpTransform;
    [SerializeField]
    private GameObject _groundCrackEffectPrefab;
    [SerializeField]
    private Transform _groundTransform;
    [SerializeField]
    private GameObject _secondRockEffectPrefab;
    private CustomNetworkAnimator _animator;
    private float _startTime;
    /// <summary>
    /// Resting local height of the jump transform, captured once in Awake; each hop's height is
    /// added on top of it.
    /// </summary>
    private float _startYOffset;
    private float _startAngle;
    [SerializeField]
    private float _floorAngle;
    
    /// <summary>
    /// The edge last bounced off. It stops the rock reflecting again every frame while it stays
    /// near that same wall.
    /// </summary>
    private BoundType _lastBoundType;
    private bool _isRolling;
    
    private AttackEvent _attackEvent;
    private EntityType _targetType;

    private SpriteRendererAfterimage _spriteRendererAfterimage;
    
    /// <summary>
    /// Cosine of the floor angle, used to squash vertical distances so circles on the tilted floor
    /// become ellipses. At 60° it is 0.5, so a 4-unit range reaches only 2 units vertically.
    /// </summary>
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    
    private void Awake()
    {
        _animator = GetComponentInChildren<CustomNetworkAnimator>(true);
        _spriteRendererAfterimage = GetComponentInChildren<SpriteRendererAfterimage>(true);
        _animator.SetBool(IsRollingHash, false);
        _startYOffset = _jumpTransform.localPosition.y;
    }

    /// <summary>
    /// Server-side start. The bound count starts at 1, so the first landing happens after one full
    /// jump time; at 0 it would fire at once, since elapsed 0 &gt;= 0. The heading from Ready and
    /// the attack event from RpcInit must already be set, because the warning and landings read
    /// them.
    /// </summary>
    public void Go()
    {
        _startTime = Time.time;
        _boundCount = 1;
        _isRolling = true;
        _spriteRendererAfterimage.IsOn = true;

        _animator.SetBool(IsRollingHash, true);
        WarningToNextBound();
        RpcStartRoll();
    }

    public async UniTask ReadyAsync(Vector2 direction)
    {
        // Waits until OnStartClient has run on this instance before sending the heading, or stops
        // if the object is destroyed.
        await UniTask.WaitUntil(()=> IsConnected, cancellationToken: destroyCancellationToken);
        Ready(direction);
    }
    
    [ClientRpc]
    private void Ready(Vector2 direction)
    {
        _direction = direction;
        // The heading angle in degrees is the value WallBound rebuilds _direction from every
        // frame.
        _startAngle = Mathf.Atan2(_direction.y, _direction.x) * Mathf.Rad2Deg;
    }

    [ClientRpc]
    private void RpcStartRoll()
    {
        // A host already set the start time in Go, so skipping here keeps that value.
        if(NetworkServer.active)
            return;
        _startTime = Time.time;
        _isRolling = true;
    }
    [ClientRpc]
    public void RpcInit(AttackEvent attackEvent)
    {
        // Changes the received event in place: sets its strength from _force and stores the
        // attacker's target types for range queries.
        attackEvent.strength = _force;
        _attackEvent = attackEvent;
        _targetType = attackEvent.attacker.AttackTargets;
    }
    
    protected virtual bool AttackTarget(Entity target, Vector2 pos, float damage)
    {
        var dmgTaker  = target.GetComponent<IDamageTaker>() ?? target.GetComponentInParent<IDamageTaker>();
        AttackEvent attackEvent = new AttackEvent(_attackEvent);
        attackEvent.damage = damage;

        if (dmgTaker == null || !attackEvent.attacker.CanDamage(target) ||
            !attackEvent.attacker.CanAttack(target)) return false;

        // A non-local player is hit only if it is an AI player and this instance is the server.
        // Because the range RPC runs on every client, each client damages its own local player,
        // while other entities are hit wherever the RPC runs.
        if (target is Player player && !player.isLocalPlayer)
        {
            if (!player.IsAI || !NetworkServer.active) return false;
        }

        Vector2 direction =(target.CenterPos - pos).normalized;
        attackEvent.direction = direction;
        dmgTaker.TakeDamage(attackEvent);
        
        return true;
    }

    private bool _isConnected;

    public override void OnStartClient()
    {
        base.OnStartClient();
        _isConnected = true;
    }

    public bool IsConnected => _isConnected;

    private void WallBound()
    {
        Vector2 center = _groundTransform.position;
        Vector2 closestPos = WorldBound.FindClosestEdgePoint(center);
        // The direction is rebuilt from the stored angle every frame, so reflections persist only
        // by updating _startAngle.
        _direction = Quaternion.Euler(0 ,0,_startAngle) * Vector2.right;
        float speed = _rollSpeed;
        
        var toEdge = closestPos - center;
        // Dividing y by YRatio turns the elliptical bound zone into a circle test. With YRatio
        // 0.5, an edge 1 unit below counts as 2 units away.
        toEdge.y /= YRatio;
        
        if (toEdge.magnitude <= _boundDistance)
        {
            Vector2 normal = (center - closestPos).normalized;
            // A corner's diagonal normal maps to None, which still reflects when the previous type
            // differs.
            var boundType = GetBoundType(normal);
            
            if (_lastBoundType != boundType)
            {
                var newDir = Vector2.Reflect(_direction.normalized, normal);
                _startAngle = Mathf.Atan2(newDir.y, newDir.x) * Mathf.Rad2Deg;
                // On a bounce frame the rock also gets the extra step below, so it moves twice and
                // leaves the wall's range sooner.
                _direction = Quaternion.Euler(0, 0, _startAngle) * Vector3.right;

                // 방향 전환 시 즉시 이동
                transform.position += _direction * speed * Time.deltaTime;

                _lastBoundType = boundType;
            }
        }
        else
        {
            // Leaving the wall's range clears the memory, so the same wall can reflect the rock
            // again later.
            _lastBoundType = BoundType.None;
        }

        transform.position += _direction * speed * Time.deltaTime;
    }

    private void Update()
    {
        if (!_isRolling)
            return;

        if (NetworkServer.active)
        {
            // On the frame time runs out, the server stops rolling, spawns the item and releases
            // the object to the pool. WallBound and GroundBound still run once more afterwards.
            if (Time.time - _startTime > _rollTime)
            {
                _animator.SetBool(IsRollingHash, false);
                _isRolling = false;
                SpawnItem();
                
                NetworkPoolManager.Release(gameObject);
            }

            WallBound();
        }

        // Runs on server and clients for the hop height; only the server triggers landings inside
        // it.
        GroundBound();

        // Flips the sprite horizontally to face the travel direction. On clients, _direction
        // changes only through Ready, since WallBound runs on the server.
        transform.localScale = new Vector3(_direction.x > 0 ? 1 : -1, 1, 1);
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        GizmosExtensions.DrawWireArc2(_groundTransform.position, new Vector3(-1, 0, 0), 360, _boundDistance, 8, YRatio);
    }

    [ClientRpc]
    private void RpcAttackInRangePosition(Vector2 pos, float boundDistance, float damage)
    {
        // The range test is squashed vertically by YRatio, like the bound zone.
        var targets = EntityManager.GetAttackTargetsInRange(_targetType, boundDistance, pos, YRatio);
        
        foreach (var target in targets)
        {
            AttackTarget(target, pos, damage);
        }
    }

    [ClientRpc]
    private void RpcCameraShake(float power, float time)
    {
        ShakeCamera.Instance.GoShake(power, time);
    }

    [ClientRpc]
    private void RpcRockEffect()
    {
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_groundCrackEffectPrefab, _groundTransform.position, Vector2.zero);
    }

    private void OnHitGround()
    {
        RpcRockEffect();
        RpcCameraShake(2f, .5f);
        // The main impact deals the full stored damage within the bound distance of the ground
        // point.
        RpcAttackInRangePosition(_groundTransform.position, _boundDistance, _attackEvent.damage);
        
        for (var i = 0; i < _secondRockCount; i++)
        {
            // Spreads the splits evenly, starting at the heading. With 4 rocks and a 30° heading,
            // they go to 30°, 120°, 210° and 300°. The y offset is then squashed: distance 5 at
            // 90° with YRatio 0.5 gives (0, 2.5).
            float angle = i * 360f / _secondRockCount + _startAngle;
            Vector3 offset = new Vector3(
                Mathf.Cos(angle * Mathf.Deg2Rad),
                Mathf.Sin(angle * Mathf.Deg2Rad)
            ) * _secondRockDistance;

            offset.y *= YRatio;
            Vector3 spawnPos = offset + _groundTransform.position;
            ShotBulletToTarget(spawnPos);
        }

        WarningToNextBound();
    }

    private void WarningToNextBound()
    {
        // Skips the warning when the next landing would fall too close to the end of the roll,
        // with half a second of margin. With a roll time of 10 s, a jump time of 1 s and a start
        // at 0, the check at 9.6 s gives 9.6 + 1 − 0.5 = 10.1 > 10, so no warning is shown.
        if (Time.time + _jumpTime - .5f - _startTime > _rollTime)
            return;
        var futurePos = GetFuturePosition(_jumpTime);
        
        // The warning circle is 1.3 times the actual damage radius and lasts exactly one hop.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.CircleYellow, futurePos, futurePos, _jumpTime, _boundDistance*1.3f, true, YRatio, show_border: true , posY_Offset:0.5f);
    }
    
    private void ShotBulletToTarget(Vector2 targetPos)
    {
        float distance = Vector2.Distance(_groundTransform.position, targetPos);

        // The bullet's flight time equals the split attack time. Its warning uses half the attack
        // scale, matching the radius BulletExplosion damages.
        var bullet = NetworkSingleton<BulletManager>.Instance.CreateBullet(_groundTransform.position, targetPos, 
            BulletType.RollRockSplitBullet, distance, _secondRockAttackTime, new AttackEvent(_attackEvent)) as OresterBullet;
        bullet.BulletExplosionEvent = BulletExplosion;

        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, targetPos, targetPos, _secondRockAttackTime, _secondRockAttackScale / 2, true, YRatio);
    }

    [ServerAttribute]
    private void BulletExplosion(Vector2 pos, float range)
    {
        // Split damage and effects are driven only from the server.
        if (!(isServer))
            return;
        // Each split deals an equal share of the damage, so all splits together match one main
        // hit. The radius comes from the scale field, not from the range argument.
        RpcAttackInRangePosition(pos, _secondRockAttackScale / 2, _attackEvent.damage / _secondRockCount);
        RpcSpawnSecondRockEffect(pos);
        RpcCameraShake(1, .2f);
    }

    [ClientRpc]
    private void RpcSpawnSecondRockEffect(Vector2 pos)
    {
        // The effect is scaled by the full attack scale, while damage uses half of it, so the
        // scale acts as a diameter.
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_secondRockEffectPrefab, pos, Vector2.zero).SetScale(Vector3.one * _secondRockAttackScale, false);
    }
    
    private int _boundCount = 0;

    private void GroundBound()
    {
        // Elapsed time is counted in hops. With a 1-second jump time, at 2.05 s elapsed is 2.05 ≥
        // 2, so a landing fires and the count becomes 3. At most one landing fires per frame.
        var elapsedTime =( Time.time - _startTime) / _jumpTime;
        if (NetworkServer.active && elapsedTime >= _boundCount)
        {
            _boundCount++;
            OnHitGround();
        }

        // The fractional part of the hop drives the jump curve, so height restarts every hop.
        var t = elapsedTime % 1;
        _height = _jumpHeight * _jumpCurve.Evaluate(t);
        
        _jumpTransform.localPosition = new Vector3(0, _startYOffset + _height, 0);
        // Keeps afterimages aligned with the raised sprite rather than the ground root.
        _spriteRendererAfterimage.CurrentRootOffset = _jumpTransform.position - transform.position;
    }
    
    private float _height = 0;
    private void SpawnItem()
    {
        var data = Database.Search<global::Data.Items.Item>("Item_Rock");
        data.Spawn(transform.position, Quaternion.identity);
    }
    
    /// <summary>
    /// Flips the velocity component perpendicular to the edge that was hit: top and bottom flip y,
    /// left and right flip x.
    /// </summary>
    private Vector2 GetReflectedDirection(Vector2 direction, BoundType boundType)
    {
        switch (boundType)
        {
            case BoundType.Bottom:
                return new Vector2(direction.x, -direction.y); // 위나 아래로 튕김

            case BoundType.Top:
                return new Vector2(direction.x, -direction.y); // 위나 아래로 튕김

            case BoundType.Left:
                return new Vector2(-direction.x, direction.y); // 좌우로 튕김

            case BoundType.Right:
                return new Vector2(-direction.x, direction.y); // 좌우로 튕김
        }

        return direction;
    }
    
    private BoundType GetBoundType(Vector2 normal)
    {
        // The type is named for the wall the rock is near: a normal pointing up means a wall below
        // the rock. The 0.1° tolerance admits only axis-aligned normals.
        if (Vector2.Angle(normal, Vector2.up) < 0.1f) return BoundType.Bottom;
        if (Vector2.Angle(normal, Vector2.down) < 0.1f) return BoundType.Top;
        if (Vector2.Angle(normal, Vector2.left) < 0.1f) return BoundType.Right;
        if (Vector2.Angle(normal, Vector2.right) < 0.1f) return BoundType.Left;
        return BoundType.None;
    }

    private Vector2 GetFuturePosition(float time)
    {
        // A straight path from the ground point covering one hop's worth of rolling; the recursion
        // folds it at the walls.
        LineSegment2D straightTravel = new LineSegment2D(_groundTransform.position, (Vector2)(_groundTransform.position + _direction * _rollSpeed * time));

        return RecursiveGetLastPosition(straightTravel);
    }

    struct HitEdge
    {
        public Vector2 Hit;
        public BoundType Type;
    }
    
    private Vector2 RecursiveGetLastPosition(LineSegment2D location, int depth = 0, BoundType lastBoundType = BoundType.None)
    {
        // Stops after 10 reflections and returns the unfolded end of the current piece.
        if (depth > 10)
            return location.End;
        
        List<HitEdge> hits = new List<HitEdge>();
        
        // Edges are queried with the bound distance horizontally and the squashed distance
        // vertically, matching the in-motion bound test.
        var boundRange =  new Vector2(_boundDistance, _boundDistance * YRatio);
        foreach (var data in WorldBound.GetEdges(boundRange))
        {
            var result = GetIntersection(data.Location, location);
            // Ignores the edge just reflected off, since the new piece starts on it and would
            // intersect at its start.
            if (result != null && ((lastBoundType == BoundType.None || lastBoundType != data.BoundType)))
            {
                hits.Add(new HitEdge(){Hit = result.Value, Type = data.BoundType});
            }
        }
        
        if (hits.Count <= 0)
        {
            UnityEngine.Debug.DrawLine(location.Start, location.End, Color.green, _jumpTime);
            return location.End;
        }

        var closestHit = hits.OrderBy(x => Vector2.Distance(x.Hit, location.Start)).First();

        // The part of the path past the hit is reflected. For path (0,0)→(10,0) hitting a Right
        // edge at (8,0), the leftover (2,0) becomes (−2,0), and the next piece is (8,0)→(6,0).
        var reflectedLeftover = GetReflectedDirection(location.End - location.Start - (closestHit.Hit - location.Start), closestHit.Type);
        UnityEngine.Debug.DrawLine(location.Start, closestHit.Hit, Color.red ,_jumpTime);
        return RecursiveGetLastPosition(new LineSegment2D(closestHit.Hit, closestHit.Hit + reflectedLeftover), depth + 1, closestHit.Type);
    }
    
    private Vector2? GetIntersection(LineSegment2D wallEdge, LineSegment2D myEdge)
    {
        Vector2 a1 = wallEdge.Start;
        Vector2 a2 = wallEdge.End;
        Vector2 b1 = myEdge.Start;
        Vector2 b2 = myEdge.End;
        
        float dx1 = a2.x - a1.x;
        float dy1 = a2.y - a1.y;
        float dx2 = b2.x - b1.x;
        float dy2 = b2.y - b1.y;

        // The 2D cross product of the two directions; at zero the segments are parallel.
        float denominator = -dx2 * dy1 + dx1 * dy2;

        // 평행 또는 일치하면 교점 없음
        if (Mathf.Approximately(denominator, 0)) return null;

        float s = (-dy1 * (a1.x - b1.x) + dx1 * (a1.y - b1.y)) / denominator;
        float t = (dx2 * (a1.y - b1.y) - dy2 * (a1.x - b1.x)) / denominator;

        // s is the position along my path and t the position along the wall; both within [0,1]
        // means the segments actually cross.
        if (s >= 0 && s <= 1 && t >= 0 && t <= 1)
        {
            float intersectX = a1.x + t * dx1;
            float intersectY = a1.y + t * dy1;
            return new Vector2(intersectX, intersectY);
        }

        return null; // 교점 없음 (선분만 체크)
    }

    /// <summary>
    /// Pool reset. Clearing _isConnected makes ReadyAsync wait for OnStartClient again after the
    /// object is reused.
    /// </summary>
    public void OnSpawned()
    {
        _animator.SetBool(IsRollingHash, false);
        _isRolling = false;
        _startTime = 0;
        _isConnected = false;
    }

    public void OnDespawned()
    {
    }
}  
