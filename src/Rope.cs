/*
 * Simulates a hanging rope as a chain of point segments and draws it with a LineRenderer. Each
 * FixedUpdate advances every segment except the first through BurstOptimizedRopePhysics. It then
 * repeats a pass that pins both ends to cached endpoint positions and enforces the spacing between
 * neighbours. UpdateRopePhysics stores the segment count and endpoint positions that
 * ApplyConstraints and DrawRope read, so drawing waits for a physics step after any resize.
 * Tinting tweens the renderer gradient against color keys captured in Awake.
 */
using System;
using System.Runtime.CompilerServices;
using LitMotion;
using LitMotion.Adapters;
using Thirdparty;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Pool;

[IgnoredByDeepProfiler]
public class Rope : MonoBehaviour, IPoolable
{
    [SerializeField] protected Transform firstTransform;
    [SerializeField] protected Transform secondTransform;
    [SerializeField] protected LineRenderer lineRenderer;

    [SerializeField] protected float resist = 0.83f;
    [SerializeField] protected float gravity = -9.81f;
    [SerializeField] protected float length = 1f;
    [SerializeField] protected float stiffness = 1f;
    [SerializeField] protected float dampening = 0.5f;
    [SerializeField] protected int constraintIterations = 50;
    [SerializeField] protected float DistancePerSegment = 0.1f;
    [SerializeField] private Color color = Color.white;

    private Vector3[] _linePositions = Array.Empty<Vector3>();

    private GradientColorKey[] _initialColorKeys;
    private MotionHandle? _ropeColorMotionHandle;

    protected RopeSegment[] RopeSegments;
    protected float3 GravityVector;
    protected float3 CachedFirstPos;
    protected float3 CachedSecondPos;
    protected int CachedSegmentCount;

    /// <summary>
    /// Truncates toward zero, so length 2 with spacing 0.25 gives 8 segments, and length 2.1 still
    /// gives 8.
    /// </summary>
    protected virtual int SegmentCount => (int)(length / DistancePerSegment);

    public bool Visible
    {
        get => lineRenderer.enabled;
        set => lineRenderer.enabled = value;
    }

    public float Length
    {
        get => length;
        set
        {
            // Rebuilds every segment from scratch, so current sag and motion are discarded. When
            // the count changes, DrawRope skips frames until the next physics step refreshes
            // CachedSegmentCount.
            length = value;
            InitializeRope();
        }
    }

    public Transform FirstTransform
    {
        get => firstTransform;
        set => firstTransform = value;
    }

    public Transform SecondTransform
    {
        get => secondTransform;
        set => secondTransform = value;
    }

    protected virtual void Awake()
    {
        // Built once here, so later edits to gravity do not reach the simulation.
        GravityVector = new(0f, gravity, 0f);

        // Keys are copied before any tint is applied, so SetColorInternal always multiplies the
        // untinted colors instead of compounding earlier tints.
        _initialColorKeys = new GradientColorKey[lineRenderer.colorGradient.colorKeys.Length];
        for (var i = 0; i < _initialColorKeys.Length; i++)
            _initialColorKeys[i] = lineRenderer.colorGradient.colorKeys[i];

        // Multiplying by white would leave the keys unchanged, so the gradient is only rebuilt for
        // a non-white color.
        if (color != Color.white)
            SetColorInternal(color);

        InitializeRope();
    }

    protected virtual void Update()
    {
        DrawRope();
    }

    protected virtual void FixedUpdate()
    {
        UpdateRopePhysics();
    }

    protected virtual void InitializeRope()
    {
        RopeSegments = new RopeSegment[SegmentCount];
        // Starts at firstTransform when it is assigned, otherwise at this object's own position.
        var startPos = firstTransform != null ? firstTransform.position : transform.position;

        // Each segment takes the position computed in the previous pass, so segment i sits at
        // fraction (i-1)/(count-1) along the line. With 10 segments, segments 0 and 1 both start
        // at the first transform and segment 9 at 8/9 of the way. Only x and y are interpolated; z
        // stays at the start position's.
        for (var i = 0; i < SegmentCount; i++)
        {
            RopeSegments[i] = new((float3)startPos);

            if (firstTransform != null && secondTransform != null)
            {
                startPos.x = Mathf.Lerp(firstTransform.position.x, secondTransform.position.x,
                    (float)i / (SegmentCount - 1));
                startPos.y = Mathf.Lerp(firstTransform.position.y, secondTransform.position.y,
                    (float)i / (SegmentCount - 1));
            }
            else
            {
                // Without both transforms the drop accumulates: with spacing 0.1 the segment
                // offsets run 0, 0, -0.1, -0.3, -0.6.
                startPos.y -= DistancePerSegment * i;
            }
        }
    }

    protected virtual void UpdateRopePhysics()
    {
        // Caching here gives ApplyConstraints and DrawRope one consistent count and endpoint pair
        // per step. A null transform keeps its last cached position.
        CachedSegmentCount = SegmentCount;
        if (firstTransform != null) CachedFirstPos = firstTransform.position;
        if (secondTransform != null) CachedSecondPos = secondTransform.position;

        var deltaTime = Time.fixedDeltaTime;
        // With the defaults this is 0.83 × 0.5 = 0.415.
        var totalResist = resist * dampening;

        for (var i = 1; i < CachedSegmentCount; i++) // Start from 1 because first segment is fixed
            BurstOptimizedRopePhysics.UpdateSegment(
                ref RopeSegments[i],
                ref GravityVector,
                totalResist,
                deltaTime);

        // Each pass re-pins both ends before relaxing the pairs, so anything the pair constraints
        // moved at the ends is reset before the next pass.
        for (var i = 0; i < constraintIterations; i++) ApplyConstraints();
    }

    protected virtual void ApplyConstraints()
    {
        if (RopeSegments is null || RopeSegments.Length == 0) return;

        // The ends are pinned to the cached positions rather than read live, matching what
        // UpdateRopePhysics saw this step.
        RopeSegments[0].CurrentPos = CachedFirstPos;
        RopeSegments[CachedSegmentCount - 1].CurrentPos = CachedSecondPos;

        for (var i = 0; i < CachedSegmentCount - 1; i++)
        {
            // Elements are copied into locals for the ref call and written back afterwards;
            // without the write-back the constraint result would be lost.
            var segmentA = RopeSegments[i];
            var segmentB = RopeSegments[i + 1];
            BurstOptimizedRopePhysics.ApplyConstraint(
                ref segmentA,
                ref segmentB,
                DistancePerSegment,
                stiffness);
            RopeSegments[i] = segmentA;
            RopeSegments[i + 1] = segmentB;
        }
    }

    protected virtual void DrawRope()
    {
        var segmentCount = CachedSegmentCount;
        // Skips drawing while the array has been resized but no physics step has yet refreshed
        // CachedSegmentCount.
        if (RopeSegments is null || RopeSegments.Length != segmentCount) return;

        if (_linePositions.Length != segmentCount)
            _linePositions = new Vector3[segmentCount];

        var firstPos = firstTransform != null ? firstTransform.position : (Vector3)CachedFirstPos;
        var secondPos = secondTransform != null ? secondTransform.position : (Vector3)CachedSecondPos;

        // Both branches below increment validCount, so it ends equal to segmentCount.
        var validCount = 0;

        for (var i = 0; i < segmentCount; i++)
        {
            var p = RopeSegments[i].CurrentPos;
            // A segment with NaN x or y is reset to the cached first position for the simulation
            // and drawn at the first endpoint this frame.
            if (float.IsNaN(p.x) || float.IsNaN(p.y))
            {
                RopeSegments[i].CurrentPos = CachedFirstPos;
                _linePositions[validCount++] = firstPos;
            }
            else
            {
                _linePositions[validCount++] = new Vector3(p.x, p.y, p.z);
            }
        }

        // Always set start and end to original transforms
        if (validCount > 0)
        {
            // Live transform positions are drawn at the ends, so the line does not trail moving
            // endpoints by a fixed step.
            _linePositions[0] = firstPos;
            _linePositions[validCount - 1] = secondPos;
        }

        // Smoothing of the segments closest to transforms
        if (validCount >= 6)
        {
            // With at least six points, the second and second-to-last points sit halfway between
            // an endpoint and the next inner point. The interpolation runs through Vector2, so
            // these two points get a z of zero.
            _linePositions[1] = Vector2.Lerp(firstPos, _linePositions[2], 0.5f);
            _linePositions[^2] = Vector2.Lerp(_linePositions[^3], secondPos, 0.5f);
        }

        lineRenderer.positionCount = validCount;
        lineRenderer.SetPositions(_linePositions);
    }

    public void OnSpawned()
    {
    }

    public void OnDespawned()
    {
        // Clear positions on despawn to avoid stale rendering if reused
        lineRenderer.positionCount = 0;
    }

    public void SetColor(Color color)
    {
        if (lineRenderer == null) return;
        _ropeColorMotionHandle?.TryCancel();
        _ropeColorMotionHandle = null;
        // Tweens over one second regardless of time scale, cancelling any running tween first so
        // two cannot write the gradient at once. The start value is the serialized color, which
        // this method leaves unchanged, so every tween begins there.
        _ropeColorMotionHandle = LMotion.Create(this.color, color, 1)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .WithEase(Ease.InOutQuad)
            .Bind(this, (value, state) => { state.SetColorInternal(value); });
    }

    private void SetColorInternal(Color color)
    {
        var finalColorKeys = lineRenderer.colorGradient.colorKeys;
        // _initialColorKeys is indexed in step with the current keys, so the gradient must keep as
        // many color keys as were captured in Awake.
        for (var i = 0; i < finalColorKeys.Length; i++)
        {
            var colorKey = _initialColorKeys[i];
            colorKey.color *= color;
            finalColorKeys[i] = colorKey;
        }

        // A new Gradient carrying the existing alpha keys is assigned, so only the colors change.
        lineRenderer.colorGradient = new()
        {
            colorKeys = finalColorKeys,
            alphaKeys = lineRenderer.colorGradient.alphaKeys
        };
    }
}

public struct RopeSegment
{
    public float3 CurrentPos;
    public float3 PreviousPos;
    public float3 Acceleration;

    public RopeSegment(float3 pos)
    {
        CurrentPos = pos;
        PreviousPos = pos;
        Acceleration = float3.zero;
    }
}
