/*
 * Runs a hidden 2D physics proxy for each registered SimulationConnecter and feeds the proxy's
 * motion back as height, horizontal distance and rotation relative to this object. Awake adds a
 * wide floor on the "SimulationBottom" layer. AddConnecter builds a Rigidbody2D proxy on the
 * "Simulation" layer, with a collider copied into the connecter's local space. FixedUpdate bounces
 * proxies off WorldBound's horizontal edges, detects landing, and records snapshots. Update
 * interpolates between the last two snapshots and pushes the result to UpdatePhysics.
 * RemoveConnecter destroys the proxy and forgets its snapshots.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class DeadSimulator : MonoSingleton<DeadSimulator>
{
    #region Private And Structs

    /// <summary>
    /// Per-proxy state. Because it is a struct, changes made to a copy must be written back into
    /// _connecterDatas, as FixedUpdate does.
    /// </summary>
    private struct ConnecterData
    {
        public SimulationConnecter Connecter;
        public GameObject SimulateObject;
        public Collider2D Collider2D;
        public Rigidbody2D Rigidbody2D;
        /// <summary>
        /// Vertical velocity from the previous fixed step, used to detect landing.
        /// </summary>
        public float LastVelocityY;
        public bool HasLanded;
    }

    /// <summary>
    /// One snapshot relative to the simulator, stamped with the Time.fixedTime of the FixedUpdate
    /// that recorded it.
    /// </summary>
    private struct PhysicsData
    {
        public float Height;
        public float MoveDistance;
        public Quaternion Rotation;
        public float Time;
    }

    private List<ConnecterData> _connecterDatas = new List<ConnecterData>();

    /// <summary>
    /// Holds the previous and the latest snapshot. Update needs both, so a connecter is not driven
    /// until its second FixedUpdate.
    /// </summary>
    private Dictionary<SimulationConnecter, PhysicsData> _lastPhysicsDatas = new Dictionary<SimulationConnecter, PhysicsData>();
    private Dictionary<SimulationConnecter, PhysicsData> _currentPhysicsDatas = new Dictionary<SimulationConnecter, PhysicsData>();

    #endregion

    #region Caching
    protected override void Awake()
    {
        base.Awake();
        var edgeCollider = gameObject.AddComponent<EdgeCollider2D>();
        // In local space these points form a U shape: a floor at y 0 from -100 to 100, with walls
        // rising 20 at both ends. Proxies spawn above this object, so they fall onto this floor.
        edgeCollider.points = new Vector2[]
        {
            new Vector2(-100f, 20f),  // 좌상
            new Vector2(-100f, 0f),   // 좌하
            new Vector2(100f, 0f),    // 우하
            new Vector2(100f, 20f)    // 우상
        };
        gameObject.layer = LayerMask.NameToLayer("SimulationBottom");
    }
    #endregion

    public void AddConnecter(
        SimulationConnecter simulationConnecter,
        Vector2 velocity, float rotateVelocity, float height,
        float mass, float gravityScale, float angularDrag, Collider2D collider2D)
    {
        // Only the speed is kept, and the direction is forced horizontal: velocity (3,4) becomes
        // (5,0), and (-3,4) becomes (-5,0).
        var velocityMagnitude = velocity.magnitude;
        var simulateObject = new GameObject(simulationConnecter.gameObject.name + "_SimulateObject");
        // The proxy starts at the simulator's position raised by height, not at the connecter's
        // position. This matches how FixedUpdate measures height and moveDistance from this
        // object.
        simulateObject.transform.position = transform.position + new Vector3(0, height, 0);
        simulateObject.transform.rotation = simulationConnecter.transform.rotation;
        simulateObject.layer = LayerMask.NameToLayer("Simulation");
        var simulateObjectRigidbody2D = simulateObject.AddComponent<Rigidbody2D>();
        simulateObjectRigidbody2D.linearVelocity = (velocity.x >= 0 ? Vector2.right : -Vector2.right) * velocityMagnitude;
        // The spin sign opposes the travel direction. Moving right gives negative (clockwise)
        // angular velocity.
        simulateObjectRigidbody2D.angularVelocity = velocity.x >= 0 ? -rotateVelocity : rotateVelocity;
        simulateObjectRigidbody2D.mass = mass;
        simulateObjectRigidbody2D.gravityScale = gravityScale;
        simulateObjectRigidbody2D.angularDamping = angularDrag;

        // localScale의 방향 보정 코드
        var connecterTR = simulationConnecter.transform;
        var connecterRotation = connecterTR.rotation;

        // Transforming the unit axes applies the full lossy scale, so each magnitude is the world
        // scale along that axis.
        var rotatedLocalScaleX = connecterTR.TransformVector(Vector3.right);
        var rotatedLocalScaleY = connecterTR.TransformVector(Vector3.up);

        var localScaleXAxis = connecterRotation * Vector3.right;
        var localScaleYAxis = connecterRotation * Vector3.up;

        // The dot product against the pure rotation axis is negative when an axis is mirrored,
        // which restores the flip. For example, lossy x-scale -2 with no rotation gives (-2,0,0)
        // against (1,0,0), so x scale is 2 × -1 = -2.
        simulateObject.transform.localScale =
           new Vector3(
               (rotatedLocalScaleX.magnitude) *
               Mathf.Sign(Vector3.Dot(rotatedLocalScaleX, localScaleXAxis)),
               (rotatedLocalScaleY.magnitude) *
               Mathf.Sign(Vector3.Dot(rotatedLocalScaleY, localScaleYAxis)),
               connecterTR.lossyScale.z
           );
        #region 콜라이더 제작
        // 콜라이더 복사
        switch (collider2D)
        {
            // A box becomes a four-point polygon. Its corners are offset ± half size; e.g. size
            // (1,2) with offset 0 gives (-0.5,-1), (0.5,-1), (0.5,1), (-0.5,1). They are taken to
            // world space through the collider's transform and back into the connecter's local
            // space. Since the proxy carries the connecter's rotation and scale, the shape is
            // reproduced.
            case BoxCollider2D:
                var simulationBoxCollider = (BoxCollider2D)collider2D;
                var newPolygonCollider2D = simulateObject.AddComponent<PolygonCollider2D>();

                Vector2[] localVertices = new Vector2[4];
                Vector2[] worldVertices = new Vector2[4]
                {
                    simulationBoxCollider.offset + new Vector2(-simulationBoxCollider.size.x, -simulationBoxCollider.size.y) * 0.5f,
                    simulationBoxCollider.offset + new Vector2(simulationBoxCollider.size.x, -simulationBoxCollider.size.y) * 0.5f,
                    simulationBoxCollider.offset + new Vector2(simulationBoxCollider.size.x, simulationBoxCollider.size.y) * 0.5f,
                    simulationBoxCollider.offset + new Vector2(-simulationBoxCollider.size.x, simulationBoxCollider.size.y) * 0.5f
                };

                for (int i = 0; i < 4; i++)
                {
                    Vector3 worldPoint = simulationBoxCollider.transform.TransformPoint(worldVertices[i]);
                    localVertices[i] = connecterTR.InverseTransformPoint(worldPoint);
                }

                newPolygonCollider2D.points = localVertices;
                break;

            case CircleCollider2D:
                var simulationCircleCollider = (CircleCollider2D)collider2D;
                var newCircleCollider2D = simulateObject.AddComponent<CircleCollider2D>();

                // 실제 월드 스케일 반지름 계산
                Vector3 worldRadiusVector = simulationCircleCollider.transform.TransformVector(Vector3.right * simulationCircleCollider.radius);
                // This is the radius in world units along the collider transform's x axis. For
                // example, radius 0.5 on a transform scaled 2 gives 1.
                float worldRadius = worldRadiusVector.magnitude;

                // 로컬 스케일 반영 반지름 설정
                float currentScale = rotatedLocalScaleX.magnitude; // X 기준 스케일
                // Dividing by the proxy's x scale turns the world radius back into a local radius,
                // e.g. world 1 / scale 2 = 0.5. A zero scale divides by 1 instead.
                newCircleCollider2D.radius = worldRadius / (currentScale > 0 ? currentScale : 1f);

                // 콜라이더 오프셋도 로컬 기준으로 변환
                Vector3 worldOffset = simulationCircleCollider.transform.TransformPoint(simulationCircleCollider.offset);
                newCircleCollider2D.offset = connecterTR.InverseTransformPoint(worldOffset);
                break;

            case PolygonCollider2D:
                var simulationPolygonCollider = (PolygonCollider2D)collider2D;
                var newPolygonFromPoly = simulateObject.AddComponent<PolygonCollider2D>();

                Vector2[] localPoints = new Vector2[simulationPolygonCollider.points.Length];
                for (int i = 0; i < simulationPolygonCollider.points.Length; i++)
                {
                    // The offset is added before transforming, matching how the source collider
                    // places its points. Only the points path is copied.
                    var world = simulationPolygonCollider.transform.TransformPoint(simulationPolygonCollider.points[i] + simulationPolygonCollider.offset);
                    localPoints[i] = simulationConnecter.transform.InverseTransformPoint(world);
                }

                newPolygonFromPoly.points = localPoints;
                break;
        }
        #endregion

        // LastVelocityY starts at 0, so landing cannot fire until the proxy has fallen faster than
        // 0.5 units per second.
        _connecterDatas.Add(new ConnecterData
        {
            Connecter = simulationConnecter,
            SimulateObject = simulateObject,
            Collider2D = collider2D,
            Rigidbody2D = simulateObjectRigidbody2D,
            LastVelocityY = 0f,
            HasLanded = false,
        });
    }

    public void RemoveConnecter(SimulationConnecter simulationConnecter)
    {
        // A connecter that is not registered yields a default struct with a null Connecter, so the
        // call does nothing.
        var connecterData = _connecterDatas.FirstOrDefault(x => x.Connecter == simulationConnecter);
        if (connecterData.Connecter == null) return;

        if (connecterData.SimulateObject != null)
        {
            Destroy(connecterData.SimulateObject);
        }
        // Removes the first list entry equal by value to the found copy.
        _connecterDatas.Remove(connecterData);

        if (_lastPhysicsDatas.ContainsKey(simulationConnecter))
        {
            _lastPhysicsDatas.Remove(simulationConnecter);
        }
        if (_currentPhysicsDatas.ContainsKey(simulationConnecter))
        {
            _currentPhysicsDatas.Remove(simulationConnecter);
        }

    }

    private void Update()
    {
        foreach (var connecter in _connecterDatas)
        {
            if (_currentPhysicsDatas.ContainsKey(connecter.Connecter) &&
                _lastPhysicsDatas.ContainsKey(connecter.Connecter))
            {
                var lastPhysicsData = _lastPhysicsDatas[connecter.Connecter];
                var currentPhysicsData = _currentPhysicsDatas[connecter.Connecter];

                // Rendering stays one fixed step behind: the target time Time.time −
                // fixedDeltaTime is mapped between the two snapshot times. For example, snapshots
                // at 1.00 and 1.02 with Time.time 1.031 and step 0.02 give (1.011 − 1.00) / 0.02 =
                // 0.55. InverseLerp clamps to 0..1, so the unclamped lerps below never
                // extrapolate.
                var timeWeight = Mathf.InverseLerp(
                    lastPhysicsData.Time,
                    currentPhysicsData.Time,
                    Time.time - Time.fixedDeltaTime);

                var height = Mathf.LerpUnclamped(lastPhysicsData.Height, currentPhysicsData.Height, timeWeight);
                var moveDistance = Mathf.LerpUnclamped(lastPhysicsData.MoveDistance, currentPhysicsData.MoveDistance, timeWeight);
                var rotation = Quaternion.SlerpUnclamped(lastPhysicsData.Rotation, currentPhysicsData.Rotation, timeWeight);
                connecter.Connecter.UpdatePhysics(height, moveDistance, rotation);
            }
        }
    }

    private void FixedUpdate()
    {
        // An index loop is used so that modified struct copies can be stored back at idx.
        for (var idx = 0; idx < _connecterDatas.Count; idx++)
        {
            var connecterData = _connecterDatas[idx];
            // Receives a copy, but it only changes the proxy's transform and Rigidbody2D, which
            // are references, so its effects persist.
            CheckAndBounceOffWorldBounds(connecterData);

            var currentVelocityY = connecterData.Rigidbody2D.linearVelocity.y;
            // For example, last -3 and current -0.2 count as landing. A proxy that is rising, or
            // one falling slower than 0.5, never triggers it. HasLanded makes OnLanded fire once
            // per connecter.
            if (!connecterData.HasLanded &&
                connecterData.LastVelocityY < -0.5f &&
                currentVelocityY > connecterData.LastVelocityY)
            {
                // 이전에 -0.5보다 빠르게 떨어지고 있었는데 낙하 속도가 줄었다면 착지로 간주.
                connecterData.HasLanded = true;
                connecterData.Connecter.OnLanded(connecterData.SimulateObject.transform.position);
                _connecterDatas[idx] = connecterData;
            }

            connecterData.LastVelocityY = currentVelocityY;
            _connecterDatas[idx] = connecterData;

            // Position relative to the simulator; these are the values Update later passes to
            // UpdatePhysics.
            var height = connecterData.SimulateObject.transform.position.y - transform.position.y;
            var moveDistance = connecterData.SimulateObject.transform.position.x - transform.position.x;
            var rotation = connecterData.SimulateObject.transform.rotation;
            // The first step only fills current. From the next step on, current shifts into last
            // before being replaced.
            if (_currentPhysicsDatas.ContainsKey(connecterData.Connecter))
            {
                _lastPhysicsDatas[connecterData.Connecter] = _currentPhysicsDatas[connecterData.Connecter];
                _currentPhysicsDatas[connecterData.Connecter] = new PhysicsData
                {
                    Height = height,
                    MoveDistance = moveDistance,
                    Rotation = rotation,
                    Time = Time.fixedTime,
                };
            }
            else
            {
                _currentPhysicsDatas[connecterData.Connecter] = new PhysicsData
                {
                    Height = height,
                    MoveDistance = moveDistance,
                    Rotation = rotation,
                    Time = Time.fixedTime,
                };
            }
        }
    }

    private void CheckAndBounceOffWorldBounds(ConnecterData connecterData)
    {
        // 세계 경계 확인
        var bounds = WorldBound.Collider2D.bounds;
        // The position comes from the connecter's own transform, not the proxy's. The radius is
        // the half-diagonal of the original collider's bounds.
        var currentPos = connecterData.Connecter.transform.position;
        var objectRadius = connecterData.Collider2D.bounds.extents.magnitude; // 대략적인 반지름

        // 경계 체크 (수평만)
        bool IsOutOfBoundsX()
        {
            // 팡! 경계를 벗어난 경우
            if (currentPos.x - objectRadius < bounds.min.x &&
                connecterData.Rigidbody2D.linearVelocity.x < 0) return true;
            if (currentPos.x + objectRadius > bounds.max.x &&
                connecterData.Rigidbody2D.linearVelocity.x > 0) return true;

            return false;
        }

        if (IsOutOfBoundsX())
        {
            // Undoes this fixed step's horizontal move, then reverses x velocity at 90%, e.g. vx 5
            // becomes -4.5. Spin is cleared.
            connecterData.SimulateObject.transform.position -=
                new Vector3(connecterData.Rigidbody2D.linearVelocity.x * Time.fixedDeltaTime, 0);

            connecterData.Rigidbody2D.linearVelocity =
                new Vector2(-connecterData.Rigidbody2D.linearVelocity.x * 0.9f, connecterData.Rigidbody2D.linearVelocity.y);
            connecterData.Rigidbody2D.angularVelocity = 0;
        }
    }
}
