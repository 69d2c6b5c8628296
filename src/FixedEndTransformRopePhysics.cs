/*
 * Simulates an ordered chain of Transforms as a Verlet rope pinned at an anchor and writes the
 * result back as positions, rotations and optional stretch scale. Each FixedUpdate revalidates the
 * arrays, shifts the whole rope if the anchor's parent scale flipped sign, folds queued forces
 * into accelerations, integrates every non-anchor segment through
 * BurstOptimizedRopePhysics.UpdateSegment, relaxes neighbour distances weighted by inverse mass,
 * repins segment 0 and snapshots the positions. LateUpdate then blends the last two snapshots by
 * the time elapsed since the step, so rendering stays smooth between physics steps. The simulation
 * arrays share index order with segmentSettings and are rebuilt whenever their lengths diverge.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

public class FixedEndTransformRopePhysics : MonoBehaviour
{
    [Header("Anchor")]
    [SerializeField] private Transform fixedAnchor;
    [Tooltip("보간 모드에서도 FixedUpdate에서 즉시 Transform에 적용할지 여부입니다. (Collider 등 물리 상호작용이 Transform 위치에 의존하는 경우 켜세요)")]
    [SerializeField] private bool alsoApplyInFixedUpdate;

    [Header("Segments (ordered: anchor -> tail)")]
    [SerializeField] private List<SegmentWithMass> segmentSettings = new List<SegmentWithMass>();

    [Header("Physics")]
    [SerializeField] private float resist = 0.83f;
    [SerializeField] private float dampening = 0.5f;
    /// <summary>
    /// Only the Y component of the gravity target; the vector is rebuilt every step, so inspector
    /// edits apply live.
    /// </summary>
    [SerializeField] private float gravity = -9.81f;
    /// <summary>
    /// Rest length between neighbours; if zero or negative at initialization it is replaced by the
    /// distance between the first two Transforms, and simulation stays off while it remains
    /// non-positive.
    /// </summary>
    [SerializeField] private float distancePerSegment = 0.1f;
    [SerializeField] private float stiffness = 1.0f;
    /// <summary>
    /// Full sweeps over all neighbour pairs per step; more sweeps give a less stretchy chain at
    /// linear cost, and zero or less disables simulation.
    /// </summary>
    [SerializeField] private int constraintIterations = 50;

    [Header("Interpolation")]
    [Tooltip("FixedUpdate(물리 스텝) 사이를 LateUpdate에서 보간해 렌더링을 매끄럽게 합니다.")]
    [SerializeField] private bool interpolateInLateUpdate = true;

	[Header("Visual")]
    [Tooltip("체인이 기본 길이(distancePerSegment)보다 늘어난 만큼 X 스케일을 키웁니다.")]
    [SerializeField] private bool scaleSegmentsByStretchDistance = false;
    [SerializeField] private float stretchScaleMultiplier = 1.0f;

    /// <summary>
    /// Simulation state indexed like segmentSettings, with index 0 as the pinned anchor.
    /// </summary>
    private RopeSegment[] _segments = Array.Empty<RopeSegment>();
    /// <summary>
    /// One over mass per segment; PinFirstSegment forces index 0 to 0, so constraints never move
    /// the anchor and forces queued for it are dropped.
    /// </summary>
    private float[] _inverseMasses = Array.Empty<float>();
    /// <summary>
    /// Forces queued by AddForce, consumed and zeroed by the next FixedUpdate.
    /// </summary>
    private float3[] _pendingForces = Array.Empty<float3>();
    /// <summary>
    /// Positions after the previous and the latest physics step; LateUpdate interpolates between
    /// them.
    /// </summary>
    private float3[] _renderPrevPositions = Array.Empty<float3>();
    private float3[] _renderCurrPositions = Array.Empty<float3>();
    /// <summary>
    /// Scratch buffer for the positions actually written to Transforms.
    /// </summary>
    private float3[] _renderLerpPositions = Array.Empty<float3>();
    private bool _hasRenderFrames;
    /// <summary>
    /// Time.time of the latest snapshot, the start point for the interpolation factor.
    /// </summary>
    private float _lastFixedStepTime;
    private float3 _gravityVector;
    /// <summary>
    /// Baseline for detecting a sign flip in the anchor parent's lossyScale between steps.
    /// </summary>
    private bool _hasAnchorTracking;
    private Vector3 _lastAnchorWorldPosition;
    private Vector3 _lastAnchorParentLossyScale;

    [Serializable]
    public class SegmentWithMass
    {
        public Transform Transform;
        /// <summary>
        /// Non-positive values are coerced to 1 during initialization.
        /// </summary>
        [Min(0.0001f)] public float Mass = 1f;
    }
    private void Awake()
    {
        // Awake and OnEnable both rebuild, so re-enabling restarts the rope from the Transforms'
        // current positions.
        InitializeFromTransforms();
    }

    private void OnEnable()
    {
        InitializeFromTransforms();
    }

    private void FixedUpdate()
    {
        if (!IsRuntimeValid())
            return;
        // Runs before forces and integration so a flip shift moves the rope before this step's
        // motion is computed.
        IgnoreAnchorDeltaWhenParentScaleFlipped();
        ApplyPendingForces();

        _gravityVector = new float3(0f, gravity, 0f);

        Simulate(Time.fixedDeltaTime);

        // 이번 물리 스텝의 최종 상태를 프레임 스냅샷으로 저장
        CaptureRenderFrame();

        // With interpolation on, LateUpdate does the writing unless alsoApplyInFixedUpdate also
        // asks for it here.
        if (!interpolateInLateUpdate || alsoApplyInFixedUpdate)
            ApplyToTransforms();
    }

    private void LateUpdate()
    {
        if (!interpolateInLateUpdate)
            return;
        if (!IsRuntimeValid())
            return;
        if (!_hasRenderFrames || _renderCurrPositions.Length == 0)
            return;

        ApplyInterpolatedToTransforms();
    }

    /// <summary>
    /// Rebuilds all simulation arrays from the current world positions; a null entry or missing
    /// Transform becomes a segment at the origin with mass 1.
    /// </summary>
    public void InitializeFromTransforms()
    {
        // Cleared so the next FixedUpdate records a fresh anchor baseline instead of comparing
        // against stale values.
        _hasAnchorTracking = false;

        if (segmentSettings == null || segmentSettings.Count == 0)
        {
            _segments = Array.Empty<RopeSegment>();
            _inverseMasses = Array.Empty<float>();
            _pendingForces = Array.Empty<float3>();
            _renderPrevPositions = Array.Empty<float3>();
            _renderCurrPositions = Array.Empty<float3>();
            _renderLerpPositions = Array.Empty<float3>();
            _hasRenderFrames = false;
            return;
        }

        _segments = new RopeSegment[segmentSettings.Count];
        _inverseMasses = new float[segmentSettings.Count];
        _pendingForces = new float3[segmentSettings.Count];

        for (int i = 0; i < segmentSettings.Count; i++)
        {
            SegmentWithMass settings = segmentSettings[i];
            Transform segTransform = settings != null ? settings.Transform : null;
            float3 worldPosition = segTransform != null ? (float3)segTransform.position : float3.zero;

            _segments[i] = new RopeSegment(worldPosition);

            float mass = settings != null ? settings.Mass : 1f;
            if (mass <= 0f)
                mass = 1f;
            _inverseMasses[i] = 1f / mass;
        }

        // Example: first two Transforms 0.25 apart with distancePerSegment at 0 give a rest length
        // of 0.25.
        if (distancePerSegment <= 0f && segmentSettings.Count >= 2)
        {
            SegmentWithMass first = segmentSettings[0];
            SegmentWithMass second = segmentSettings[1];
            Transform firstTransform = first != null ? first.Transform : null;
            Transform secondTransform = second != null ? second.Transform : null;

            if (firstTransform != null && secondTransform != null)
            {
                distancePerSegment = Vector3.Distance(firstTransform.position, secondTransform.position);
            }
        }

        // Pinning before seeding makes the first snapshot already hold the anchor position.
        PinFirstSegment();
        EnsureRenderBuffers();
        SeedRenderFramesFromSegments();
    }

    /// <summary>
    /// Reallocates only buffers whose length differs from the segment count, so contents survive
    /// when the size is unchanged.
    /// </summary>
    private void EnsureRenderBuffers()
    {
        int segmentCount = _segments != null ? _segments.Length : 0;

        if (segmentCount <= 0)
        {
            _renderPrevPositions = Array.Empty<float3>();
            _renderCurrPositions = Array.Empty<float3>();
            _renderLerpPositions = Array.Empty<float3>();
            _hasRenderFrames = false;
            return;
        }

        if (_renderPrevPositions.Length != segmentCount)
            _renderPrevPositions = new float3[segmentCount];
        if (_renderCurrPositions.Length != segmentCount)
            _renderCurrPositions = new float3[segmentCount];
        if (_renderLerpPositions.Length != segmentCount)
            _renderLerpPositions = new float3[segmentCount];
    }

    /// <summary>
    /// All three buffers get the same positions, so the first interpolation blends identical points
    /// and nothing jumps.
    /// </summary>
    private void SeedRenderFramesFromSegments()
    {
        EnsureRenderBuffers();

        if (_segments == null || _segments.Length == 0)
        {
            _hasRenderFrames = false;
            return;
        }

        for (int i = 0; i < _segments.Length; i++)
        {
            float3 p = _segments[i].CurrentPos;
            _renderPrevPositions[i] = p;
            _renderCurrPositions[i] = p;
            _renderLerpPositions[i] = p;
        }

        _lastFixedStepTime = Time.time;
        _hasRenderFrames = true;
    }

    /// <summary>
    /// Shifts the latest snapshot into the previous one and stores the new positions; without
    /// earlier frames it seeds instead, so nothing blends from zeros.
    /// </summary>
    private void CaptureRenderFrame()
    {
        EnsureRenderBuffers();

        if (_segments == null || _segments.Length == 0)
        {
            _hasRenderFrames = false;
            return;
        }

        if (!_hasRenderFrames)
        {
            SeedRenderFramesFromSegments();
            return;
        }

        for (int i = 0; i < _segments.Length; i++)
        {
            _renderPrevPositions[i] = _renderCurrPositions[i];
            _renderCurrPositions[i] = _segments[i].CurrentPos;
        }

        _lastFixedStepTime = Time.time;
    }

    private void ApplyInterpolatedToTransforms()
    {
        float fixedDelta = Time.fixedDeltaTime;

        // 0 = 직전 FixedUpdate 상태, 1 = 최근 FixedUpdate 상태
        float t = fixedDelta > 0f
            ? Mathf.Clamp01((Time.time - _lastFixedStepTime) / fixedDelta)
            : 1f;

        for (int i = 0; i < _renderLerpPositions.Length; i++)
        {
            _renderLerpPositions[i] = math.lerp(_renderPrevPositions[i], _renderCurrPositions[i], t);
        }

        // 앵커가 고정(fixedAnchor)이면 항상 Transform과 동일하게 맞춤
        // (interpolate 버퍼의 index 0 마저도 fixedAnchor.position을 사용)
        if (fixedAnchor != null && _renderLerpPositions.Length != 0)
        {
            // Index 0 takes the live anchor position so the pinned end does not trail a moving
            // anchor by one step.
            _renderLerpPositions[0] = fixedAnchor.position;
        }
        else if (fixedAnchor == null && segmentSettings != null && segmentSettings.Count > 0)
        {
            SegmentWithMass root = segmentSettings[0];
            Transform rootTransform = root != null ? root.Transform : null;
            if (rootTransform != null)
            {
                _renderLerpPositions[0] = rootTransform.position;
            }
        }


        // _renderLerpPositions 버퍼의 월드 좌표를 Transform에 씁니다.
        ApplyToTransforms(_renderLerpPositions);
    }
    /// <summary>
    /// Queues a world-space force that accumulates across calls until the next FixedUpdate applies
    /// it as acceleration += force × inverse mass; negative or out-of-range indices and
    /// zero-inverse-mass segments are ignored.
    /// </summary>
    public void AddForce(int segmentIndex, Vector3 worldForce)
    {
        if (segmentIndex < 0)
            return;

        if (segmentSettings == null || segmentIndex >= segmentSettings.Count)
            return;

        if (_segments.Length != segmentSettings.Count ||
            _inverseMasses.Length != segmentSettings.Count ||
            _pendingForces.Length != segmentSettings.Count)
        {
            // Stale arrays are rebuilt first, which also resets the rope to the Transforms'
            // positions.
            InitializeFromTransforms();
        }

        if (segmentIndex >= _pendingForces.Length)
            return;

        if (_inverseMasses.Length > segmentIndex && _inverseMasses[segmentIndex] <= 0f)
            return;

        _pendingForces[segmentIndex] += (float3)worldForce;
    }
    public Transform GetSegmentTransform(int segmentIndex)
    {
        if (segmentSettings == null || segmentIndex < 0 || segmentIndex >= segmentSettings.Count)
            return null;

        SegmentWithMass settings = segmentSettings[segmentIndex];
        if (settings == null)
            return null;

        return settings.Transform;
    }
    /// <summary>
    /// Estimates velocity as the last step's Verlet displacement over fixedDeltaTime; example: 0.02
    /// units over 0.02 s gives 1 unit per second. Invalid indices or a zero step return zero.
    /// </summary>
    public Vector3 GetSegmentVelocity(int segmentIndex)
    {
        if (segmentIndex < 0)
            return Vector3.zero;

        if (segmentSettings == null || segmentIndex >= segmentSettings.Count)
            return Vector3.zero;

        if (_segments.Length != segmentSettings.Count)
        {
            InitializeFromTransforms();
        }

        if (segmentIndex >= _segments.Length)
            return Vector3.zero;

        float dt = Time.fixedDeltaTime;
        if (dt <= 0f)
            return Vector3.zero;

        // Verlet: velocity ~= (currentPos - previousPos) / fixedDeltaTime
        return (Vector3)((_segments[segmentIndex].CurrentPos - _segments[segmentIndex].PreviousPos) / dt);

    }
    /// <summary>
    /// Discards every queued force so the next step adds nothing.
    /// </summary>
    public void ClearPendingForces()
    {
        if (_pendingForces == null || _pendingForces.Length == 0)
            return;

        for (int i = 0; i < _pendingForces.Length; i++)
        {
            _pendingForces[i] = float3.zero;
        }
    }
    /// <summary>
    /// Adds each queued force scaled by inverse mass to the segment's acceleration; because
    /// UpdateSegment then eases acceleration toward gravity, the push decays over following steps
    /// instead of vanishing at once, keeping 98% after a 0.02 step.
    /// </summary>
    private void ApplyPendingForces()
    {
        if (_pendingForces == null || _pendingForces.Length == 0)
            return;
        if (_segments == null || _segments.Length == 0)
            return;

        int count = _pendingForces.Length;

        if (_inverseMasses == null || _inverseMasses.Length < count)
            return;

        for (int i = 0; i < count; i++)
        {
            float3 force = _pendingForces[i];
            if (!math.any(force != float3.zero))
                continue;

            // invMass == 0이면 무한 질량(고정) 세그먼트
            float invMass = _inverseMasses[i];
            // A force on an infinite-mass segment is cleared without effect.
            if (invMass <= 0f)
            {
                _pendingForces[i] = float3.zero;
                continue;
            }

            // a += F * invMass
            _segments[i].Acceleration += force * invMass;

            // 한 번 적용됐으면 같은 프레임에만 적용
            _pendingForces[i] = float3.zero;
        }
    }
    /// <summary>
    /// When the anchor parent's scale changes sign on any axis, every segment is translated by the
    /// anchor's movement since the last step, so the rope moves rigidly with the mirrored anchor
    /// instead of being dragged by constraints; its shape is not mirrored. Without a flip only the
    /// baseline is updated.
    /// </summary>
    private void IgnoreAnchorDeltaWhenParentScaleFlipped()
    {
        Transform anchorTransform = GetAnchorTransform();
        if (anchorTransform == null)
        {
            _hasAnchorTracking = false;
            return;
        }

        Transform parentTransform = anchorTransform.parent;
        Vector3 parentLossyScale = parentTransform != null
            ? parentTransform.lossyScale
            : Vector3.one;
        Vector3 anchorWorldPosition = anchorTransform.position;

        // The first call only records the baseline.
        if (!_hasAnchorTracking)
        {
            _hasAnchorTracking = true;
            _lastAnchorWorldPosition = anchorWorldPosition;
            _lastAnchorParentLossyScale = parentLossyScale;
            return;
        }

        bool parentScaleFlipped = parentTransform != null
                                  && HasAnyAxisSignChanged(_lastAnchorParentLossyScale, parentLossyScale);

        if (!parentScaleFlipped)
        {
            _lastAnchorWorldPosition = anchorWorldPosition;
            _lastAnchorParentLossyScale = parentLossyScale;
            return;
        }

        Vector3 anchorWorldDelta = anchorWorldPosition - _lastAnchorWorldPosition;
        if (anchorWorldDelta.sqrMagnitude > 0f)
        {
            TranslateAllSegments(anchorWorldDelta);
        }

        _lastAnchorWorldPosition = anchorWorldPosition;
        _lastAnchorParentLossyScale = parentLossyScale;
    }

    private Transform GetAnchorTransform()
    {
        if (fixedAnchor != null)
            return fixedAnchor;

        if (segmentSettings == null || segmentSettings.Count == 0)
            return null;

        if (segmentSettings[0] == null)
            return null;

        return segmentSettings[0].Transform;
    }

    /// <summary>
    /// Zero counts as non-negative, so 1 to -1 is a change while 0 to 1 is not.
    /// </summary>
    private static bool HasAnyAxisSignChanged(Vector3 previous, Vector3 current)
    {
        return HasSignChanged(previous.x, current.x)
           || HasSignChanged(previous.y, current.y)
           || HasSignChanged(previous.z, current.z);
    }

    private static bool HasSignChanged(float previous, float current)
    {
        bool previousNegative = previous < 0f;
        bool currentNegative = current < 0f;
        return previousNegative != currentNegative;
    }

    /// <summary>
    /// Moving both current and previous positions keeps each segment's Verlet velocity unchanged.
    /// </summary>
    private void TranslateAllSegments(Vector3 delta)
    {
        if (_segments == null || _segments.Length == 0)
            return;

        float3 deltaFloat3 = delta;
        for (int i = 0; i < _segments.Length; i++)
        {
            _segments[i].CurrentPos += deltaFloat3;
            _segments[i].PreviousPos += deltaFloat3;
        }
    }

    /// <summary>
    /// Skips index 0 during integration; gravity is scaled by inverse mass, so a mass-2 segment
    /// eases toward -4.905 with the default gravity. The final pin undoes any drift of the anchor.
    /// </summary>
    private void Simulate(float deltaTime)
    {
        for (int i = 1; i < _segments.Length; i++)
        {
            float3 acceleration = _gravityVector * _inverseMasses[i];
            BurstOptimizedRopePhysics.UpdateSegment(
                ref _segments[i],
                ref acceleration,
                resist * dampening,
                deltaTime);
        }

        for (int i = 0; i < constraintIterations; i++)
        {
            ApplyConstraints();
        }

        PinFirstSegment();
    }

    /// <summary>
    /// One sweep from anchor to tail; each corrected pair is written back before the next pair
    /// reads it, so corrections propagate down the chain within a single sweep.
    /// </summary>
    private void ApplyConstraints()
    {
        if (_segments.Length < 2)
            return;

        PinFirstSegment();

        for (int i = 0; i < _segments.Length - 1; i++)
        {
            RopeSegment a = _segments[i];
            RopeSegment b = _segments[i + 1];

            ApplyConstraintWithMass(ref a, ref b, _inverseMasses[i], _inverseMasses[i + 1], distancePerSegment, stiffness);

            _segments[i] = a;
            _segments[i + 1] = b;
        }
    }

    /// <summary>
    /// Places segment 0 on the anchor with zero velocity and zero acceleration, and marks it
    /// immovable through a zero inverse mass.
    /// </summary>
    private void PinFirstSegment()
    {
        if (_segments.Length == 0)
            return;

        float3 anchorPosition = GetAnchorPosition();
        _segments[0].CurrentPos = anchorPosition;
        _segments[0].PreviousPos = anchorPosition;
        _segments[0].Acceleration = float3.zero;
        if (_inverseMasses.Length != 0)
        {
            _inverseMasses[0] = 0f;
        }
    }

    /// <summary>
    /// Falls back from fixedAnchor to the first segment's Transform, then to the origin.
    /// </summary>
    private float3 GetAnchorPosition()
    {
        if (fixedAnchor != null)
            return fixedAnchor.position;

        if (segmentSettings == null || segmentSettings.Count == 0)
            return float3.zero;

        Transform root = segmentSettings[0] != null ? segmentSettings[0].Transform : null;
        return root != null ? (float3)root.position : float3.zero;
    }

    /// <summary>
    /// Writes the raw simulated positions without interpolation, with index 0 replaced by the live
    /// anchor position.
    /// </summary>
    private void ApplyToTransforms()
    {
        if (_segments.Length == 0 || segmentSettings == null)
            return;

        EnsureRenderBuffers();
        for (int i = 0; i < _segments.Length && i < segmentSettings.Count; i++)
        {
            _renderLerpPositions[i] = _segments[i].CurrentPos;
        }
        if (fixedAnchor != null && _renderLerpPositions.Length != 0)
        {
            _renderLerpPositions[0] = fixedAnchor.position;
        }
        else if (fixedAnchor == null && segmentSettings.Count > 0)
        {
            SegmentWithMass root = segmentSettings[0];
            Transform rootTransform = root != null ? root.Transform : null;
            if (rootTransform != null)
            {
                _renderLerpPositions[0] = rootTransform.position;
            }
        }

        ApplyToTransforms(_renderLerpPositions);
    }

    /// <summary>
    /// Writes positions to Transforms; the first Transform is moved only when fixedAnchor is set,
    /// because otherwise it is itself the anchor. Each segment's right axis points at the next one,
    /// and the last segment uses the direction from its predecessor.
    /// </summary>
    private void ApplyToTransforms(float3[] positions)
    {
        if (positions == null || positions.Length == 0 || segmentSettings == null)
            return;

        int count = Mathf.Min(positions.Length, segmentSettings.Count);

        for (int i = 0; i < count; i++)
        {
            Transform segmentTransform = segmentSettings[i] != null ? segmentSettings[i].Transform : null;
            if (segmentTransform == null)
                continue;

            // 앵커가 아닌 자식들만 위치 갱신
            if (fixedAnchor != null || i != 0)
                segmentTransform.position = positions[i];

            // 다음 세그먼트(또는 이전 세그먼트) 방향으로 '오른쪽' 축을 정렬
            if (i + 1 < count)
            {
                Vector3 worldRight = positions[i + 1] - positions[i];
                if (worldRight.sqrMagnitude > 1e-6f)
                    SetRightDirection(segmentTransform, worldRight);
            }
            else if (i - 1 >= 0)
            {
                Vector3 worldRight = positions[i] - positions[i - 1];
                if (worldRight.sqrMagnitude > 1e-6f)
                    SetRightDirection(segmentTransform, worldRight);
            }

            // 체인이 늘어난 만큼 세그먼트를 X로 늘립니다.
            if (scaleSegmentsByStretchDistance && distancePerSegment > 0f)
            {
                // 대표적으로 인접한 다음 세그먼트가 있으면 그 거리를 사용하고,
                // 없으면 이전 세그먼트 기준거리를 사용합니다.
                float currentDistance = 0f;
                if (i + 1 < count)
                {
                    currentDistance = math.length(positions[i + 1] - positions[i]);
                }
                else if (i - 1 >= 0)
                {
                    currentDistance = math.length(positions[i] - positions[i - 1]);
                }

                // Example: 0.15 apart at rest 0.1 with multiplier 2 gives ratio 1.5, scaled to 1 +
                // 0.5 × 2 = 2; a compressed pair stays at 1.
                float stretchRatio = currentDistance / distancePerSegment;
                if (stretchRatio < 1f)
                {
                    stretchRatio = 1f;
                }
                else
                {
                    stretchRatio = 1f + (stretchRatio - 1f) * stretchScaleMultiplier;
                }

                segmentTransform.localScale = new Vector3(stretchRatio, 1f, 1f);
            }
            else
            {
                // With stretching off, any existing local scale is reset to one on every write.
                segmentTransform.localScale = Vector3.one;
            }
        }
    }

    /// <summary>
    /// Splits the distance correction by inverse mass: equal masses move half each, while an anchor
    /// with inverse mass 0 next to a mass-1 segment leaves the whole correction to the latter.
    /// </summary>
    private static void ApplyConstraintWithMass(
        ref RopeSegment segmentA,
        ref RopeSegment segmentB,
        float inverseMassA,
        float inverseMassB,
        float restDistance,
        float stiffness)
    {
        float3 delta = segmentB.CurrentPos - segmentA.CurrentPos;
        float currentDistance = math.length(delta);

        if (currentDistance <= 1e-4f)
            return;

        float weightSum = inverseMassA + inverseMassB;
        // Two immovable ends cannot be corrected.
        if (weightSum <= 0f)
            return;

        float difference = (currentDistance - restDistance) / currentDistance;
        float3 correction = delta * difference * stiffness;

        segmentA.CurrentPos += correction * (inverseMassA / weightSum);
        segmentB.CurrentPos -= correction * (inverseMassB / weightSum);
    }
    /// <summary>
    /// Keeps forward on Z and sets up to forward × right, which aligns local X with the given
    /// direction in the XY plane; example: right (1,0,0) gives up (0,1,0) and the identity
    /// rotation. A direction along Z gives a zero cross product and leaves the rotation unchanged.
    /// </summary>
    private static void SetRightDirection(Transform target, Vector3 worldRight)
    {
        if (worldRight.sqrMagnitude <= 1e-6f)
            return;

        // Right를 부모 로컬 방향으로 변환
        Vector3 localRight;
        if (target.parent == null)
        {
            // 부모가 없으면 worldRight를 그대로 로컬 right로 변환 불가하므로 임시로 사용.
            // (Transform 위계가 없을 때는 이 파일 설계상의 문제를 방지하기 위해 방어적으로 처리)
            Vector3 referenceForward = Vector3.Cross(Vector3.forward, worldRight);
            if (referenceForward.sqrMagnitude <= 1e-6f)
                return;

            target.rotation = Quaternion.LookRotation(Vector3.forward, referenceForward.normalized);
            return;
        }

        // With a parent, the direction is converted into parent space and applied as a local
        // rotation.
        localRight = target.parent.InverseTransformVector(worldRight);
        if (localRight.sqrMagnitude <= 1e-6f)
            return;

        // 현재 Forward 축(로컬 Z)을 기준으로 Up 방향을 재구성
        Vector3 forward = Vector3.forward;
        Vector3 up = Vector3.Cross(forward, localRight);

        if (up.sqrMagnitude <= 1e-6f)
            return;

        target.localRotation = Quaternion.LookRotation(forward, up.normalized);
    }
    /// <summary>
    /// Rebuilds arrays after a change in list length, then requires at least two segments, a
    /// positive rest length and positive iterations.
    /// </summary>
    private bool IsRuntimeValid()
    {
        if (segmentSettings == null || segmentSettings.Count == 0)
            return false;

        if (_segments.Length != segmentSettings.Count || _inverseMasses.Length != segmentSettings.Count)
        {
            InitializeFromTransforms();
        }

        if (_segments.Length < 2)
            return false;

        if (distancePerSegment <= 0f)
            return false;

        if (constraintIterations <= 0)
            return false;

        return true;
    }
}
