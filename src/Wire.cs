/*
 * Simulates and draws a wire as a chain of point segments whose ends are pinned live to two
 * transforms. A segment stops receiving gravity once it sags MaxGravityDrop below the straight
 * line between the height-raised endpoints. FixedUpdate integrates the segments through
 * BurstOptimizedRopePhysics and then relaxes neighbour spacing over several passes. Update builds
 * the line from a pooled list, leaving out segments with NaN coordinates. Tinting tweens the
 * gradient against color keys captured in Awake.
 */
using System.Collections.Generic;
using System.Linq;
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
public class Wire : MonoBehaviour, IPoolable
{
    [SerializeField] protected Transform firstTransform;
    [SerializeField] protected Transform secondTransform;
    [SerializeField] protected LineRenderer LineRenderer;

    [SerializeField] protected float resist = 0.83f;
    [SerializeField] protected float gravity = -9.81f;
    [SerializeField] protected float length = 1f;
    [SerializeField] protected float stiffness = 1f;
    [SerializeField] protected float dampening = 0.5f;
    [SerializeField] protected int constraintIterations = 50;
    [SerializeField] protected float RepulsionForce = 1f;
    [SerializeField] protected float RepulsionDistance = 0.05f;
    [SerializeField] protected float MaxGravityDrop = 2f;
    [SerializeField] protected float DistancePerSegment = 0.1f;
    [SerializeField] private Color _color = Color.white;

    private GradientColorKey[] _initialColorKeys;
    private MotionHandle? _ropeColorMotionHandle;

    protected RopeSegment[] RopeSegments;
    protected float3 GravityVector;

    /// <summary>
    /// Truncates toward zero, so length 2 with spacing 0.25 gives 8 segments.
    /// </summary>
    protected virtual int SegmentCount => (int)(length / DistancePerSegment);

    public bool Visible
    {
        get => LineRenderer.enabled;
        set => LineRenderer.enabled = value;
    }

    public Vector2 GetLastRopeDirection(bool firstLast = true)
    {
        // Uses the fourth segment from the chosen end when there are at least four. With 10
        // segments, the first side uses segment 3 and the second side uses segment 6. The result
        // is a Vector2, so z is dropped.
        var index = Mathf.Clamp(3, 0, SegmentCount - 1);
        if (firstLast)
            return ((Vector3)RopeSegments[index].CurrentPos - firstTransform.position).normalized;
        return ((Vector3)RopeSegments[SegmentCount - 1 - index].CurrentPos -
                secondTransform.position)
            .normalized;
    }

    public float Length
    {
        get => length;
        set
        {
            // Rebuilds every segment, discarding current motion.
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
        // Built once, so later edits to gravity are not picked up.
        GravityVector = new(0f, gravity, 0f);

        // Captured untinted, so repeated tints multiply the original colors rather than earlier
        // results.
        _initialColorKeys = new GradientColorKey[LineRenderer.colorGradient.colorKeys.Length];
        for (var i = 0; i < _initialColorKeys.Length; i++)
            _initialColorKeys[i] = LineRenderer.colorGradient.colorKeys[i];

        if (_color != Color.white)
            SetColorInternal(_color);

        InitializeRope();
    }

    protected virtual void Update()
    {
        DrawRope();
    }

    protected virtual void FixedUpdate()
    {
        UpdateRopePhysics(); // Physics update in FixedUpdate for frame-independent simulation
    }

    protected virtual void InitializeRope()
    {
        RopeSegments = new RopeSegment[SegmentCount];
        var startPos = firstTransform.position;

        // Initialize segments with even spacing between firstTransform and secondTransform positions
        for (var i = 0; i < SegmentCount; i++)
        {
            // Each segment takes the position computed in the previous pass. With 10 segments,
            // segments 0 and 1 both start at the first transform and the last one at 8/9 of the
            // way; z stays at the first transform's.
            RopeSegments[i] = new((float3)startPos);

            if (firstTransform != null && secondTransform != null)
            {
                var t = (float)i / (SegmentCount - 1);
                startPos.x = Mathf.Lerp(firstTransform.position.x, secondTransform.position.x, t);
                startPos.y = Mathf.Lerp(firstTransform.position.y, secondTransform.position.y, t);
            }
            else
            {
                // Without both ends the drop accumulates: with spacing 0.1 the offsets run 0, 0,
                // -0.1, -0.3, -0.6.
                startPos.y -= DistancePerSegment * i;
            }
        }
    }

    /// <summary>
    /// These vertical offsets only raise the endpoints for the gravity cutoff curve; pinning and
    /// drawing use the raw transform positions.
    /// </summary>
    private float _firstTransformHeight;
    private float _secondTransformHeight;

    public void SetTransformHeights(float firstHeight, float secondHeight)
    {
        _firstTransformHeight = firstHeight;
        _secondTransformHeight = secondHeight;
    }

    protected virtual void UpdateRopePhysics()
    {
        var deltaTime = Time.fixedDeltaTime;

        if (firstTransform != null && secondTransform != null)
        {
            // Calculate the gravity curve once
            var firstPos = firstTransform.position + Vector3.up * _firstTransformHeight;
            var secondPos = secondTransform.position + Vector3.up * _secondTransformHeight;
            var directionVector = secondPos - firstPos;

            // Apply gravity curve to each segment
            for (var i = 1; i < SegmentCount; i++) // Skip first segment as it's fixed
            {
                // Calculate t value (0 at first pos, 1 at second pos)
                var t = i / (float)(SegmentCount - 1);

                // Calculate lowest Y point for this segment based on the curve
                var lowestYPos = (firstPos + directionVector * t).y - MaxGravityDrop;

                // Example: raised endpoints at y 0 and y 4, MaxGravityDrop 2 and 11 segments.
                // Segment 5 has t 0.5 and a line height of 2, giving a floor of 0, so it gets no
                // gravity once at or below y 0. The local copy lets a zeroed vector be passed by
                // ref without touching GravityVector.
                var segmentGravity = GravityVector;

                // No gravity for segments at or below their lowest allowed position
                if (RopeSegments[i].CurrentPos.y <= lowestYPos)
                    segmentGravity = float3.zero;

                BurstOptimizedRopePhysics.UpdateSegment(
                    ref RopeSegments[i],
                    ref segmentGravity,
                    resist * dampening,
                    deltaTime);
            }
        }
        else
        {
            // Without both transforms, every segment except the first gets full gravity.
            for (var i = 1; i < SegmentCount; i++)
                BurstOptimizedRopePhysics.UpdateSegment(
                    ref RopeSegments[i],
                    ref GravityVector,
                    resist * dampening,
                    deltaTime);
        }

        for (var i = 0; i < constraintIterations; i++)
            ApplyConstraints(); // Apply constraints for stability
    }

    /// <summary>
    /// Pushes apart segments at least two indices apart that come within RepulsionDistance, with a
    /// push that falls linearly to zero at that distance. With RepulsionForce 1, RepulsionDistance
    /// 0.05, a gap of 0.02 and a fixed step of 0.02, the magnitude is 0.6 and the displacement
    /// 0.012, split evenly between the two segments. Gaps under 0.001 are skipped, which avoids
    /// normalizing a zero vector. Cost grows with the square of the segment count.
    /// </summary>
    protected virtual void ApplySegmentRepulsion()
    {
        // Only check non-adjacent segments
        for (var i = 0; i < SegmentCount; i++)
        {
            for (var j = i + 2; j < SegmentCount; j++)
            {
                // Both segments are re-read from the array for every pair, so moves made earlier
                // in the loop are seen.
                var segI = RopeSegments[i];
                var segJ = RopeSegments[j];

                var diff = segJ.CurrentPos - segI.CurrentPos;
                var distance = math.length(diff);

                if (distance < RepulsionDistance && distance > 0.001f)
                {
                    // Calculate repulsion direction and strength
                    var repulsionDir = math.normalize(diff);
                    var repulsionMagnitude = RepulsionForce * (RepulsionDistance - distance) / RepulsionDistance;

                    // Apply repulsion force
                    var repulsionForce = repulsionDir * repulsionMagnitude * Time.fixedDeltaTime;

                    // Apply in opposite directions to create repulsion
                    if (i > 0 && i < SegmentCount - 1) // Don't move first or last segment
                    {
                        segI.CurrentPos -= repulsionForce * 0.5f;
                        RopeSegments[i] = segI;
                    }

                    if (j > 0 && j < SegmentCount - 1) // Don't move first or last segment
                    {
                        segJ.CurrentPos += repulsionForce * 0.5f;
                        RopeSegments[j] = segJ;
                    }
                }
            }
        }
    }

    protected virtual void ApplyConstraints()
    {
        if (RopeSegments is null || RopeSegments.Length == 0) return;

        // Constraint first and last segments
        if (firstTransform != null)
            RopeSegments[0].CurrentPos = firstTransform.position;

        // Ends are read live from the transforms rather than from a cache; a null transform leaves
        // that end unpinned.
        if (secondTransform != null)
            RopeSegments[SegmentCount - 1].CurrentPos = secondTransform.position;

        for (var i = 0; i < SegmentCount - 1; i++)
        {
            // Elements are copied into locals for the ref call and must be written back
            // afterwards, or the result is lost.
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
        // Early exit on segment count mismatch
        if (RopeSegments.Count() != SegmentCount) return;

        // Use CollectionPool to rent a List<Vector3>
        using var pooled = CollectionPool<List<Vector3>, Vector3>.Get(out var positions);

        // Populate list from valid segments
        for (var i = 0; i < SegmentCount; i++)
        {
            // A NaN segment is reset to the first transform for the next step and left out of this
            // frame's list, so the line can have fewer points than segments.
            if (float.IsNaN(RopeSegments[i].CurrentPos.x) || float.IsNaN(RopeSegments[i].CurrentPos.y))
            {
                RopeSegments[i].CurrentPos = firstTransform.position;
            }
            else
            {
                positions.Add(RopeSegments[i].CurrentPos);
            }
        }

        // Always set start and end to original transforms
        if (positions.Count > 0)
        {
            positions[0] = firstTransform.position;
            positions[^1] = secondTransform.position;
        }

        // Smoothing of the segments closest to transforms
        if (positions.Count >= 6)
        {
            // Vector2.Lerp drops z, so both smoothed points get a z of zero.
            positions[1] = Vector2.Lerp(firstTransform.position, positions[2], 0.5f);
            positions[^2] = Vector2.Lerp(positions[^3], secondTransform.position, 0.5f);
        }

        LineRenderer.positionCount = positions.Count;
        // ToArray makes an array for SetPositions; the list goes back to the pool when pooled is
        // disposed at the end of the method.
        LineRenderer.SetPositions(positions.ToArray());
    }


    public void OnSpawned()
    {
    }

    public void OnDespawned()
    {
        // Clear positions on despawn to avoid stale rendering if reused
        LineRenderer.positionCount = 0;
    }

    public void SetColor(Color color)
    {
        if (LineRenderer == null) return;
        _ropeColorMotionHandle?.TryCancel();
        _ropeColorMotionHandle = null;
        // Tweens over one second regardless of time scale, cancelling any running tween first. The
        // start value is the serialized _color, which this method leaves unchanged.
        _ropeColorMotionHandle = LMotion.Create(_color, color, 1)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .WithEase(Ease.InOutQuad)
            .Bind(this, (value, state) => { state.SetColorInternal(value); });
    }

    private void SetColorInternal(Color color)
    {
        var finalColorKeys = LineRenderer.colorGradient.colorKeys;
        // _initialColorKeys is indexed in step with the current keys, so the gradient must keep
        // the key count it had in Awake.
        for (var i = 0; i < finalColorKeys.Length; i++)
        {
            var colorKey = _initialColorKeys[i];
            colorKey.color *= color;
            finalColorKeys[i] = colorKey;
        }

        LineRenderer.colorGradient = new()
        {
            colorKeys = finalColorKeys,
            alphaKeys = LineRenderer.colorGradient.alphaKeys
        };
    }
}
