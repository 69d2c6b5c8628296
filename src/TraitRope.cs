/*
 * Drives a weightless rope whose length follows the distance between its two endpoints. Instead of
 * gravity, each segment is pushed up and down by a travelling sine wave. Each FixedUpdate first
 * recomputes the desired length and resizes the segment arrays while keeping existing segments. It
 * then runs the inherited physics step, which this class overrides to feed in the per-segment wave
 * accelerations. The end point can be a transform or a fixed position held by a child object.
 */
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

public class TraitRope : Rope
{
    private static readonly float3 Up = new(0f, 1f, 0f);

    [SerializeField] private float _scrollSpeed = 1f;
    [SerializeField] private float _noiseScale = 1f;
    [SerializeField] private float _noiseStrength = 1f;
    /// <summary>
    /// Starts at zero and InitializeRope does not set it, so the first ApplyLength call rebuilds
    /// the arrays, copying every existing segment.
    /// </summary>
    private int _prevSegmentCount;

    private float _lastAdjustedDistance;

    private float3[] _velocities;
    private GameObject _dummyTarget;

    public float RuntimeChangeableLength
    {
        get => length;
        set
        {
            length = value;
            ApplyLength();
        }
    }

    private void ApplyLength()
    {
        // Only a change in segment count reallocates; a length change smaller than one segment
        // spacing just updates the field.
        if (_prevSegmentCount == SegmentCount)
            return;

        _prevSegmentCount = SegmentCount;

        var prevSegments = RopeSegments;
        RopeSegments = new RopeSegment[SegmentCount];
        _velocities = new float3[SegmentCount];

        for (var i = 0; i < SegmentCount; i++)
        {
            // Existing segments keep their state, and new ones start at rest on the second
            // transform. Growing from 10 to 15 segments places segments 10 to 14 at the end point.
            if (i < prevSegments.Length)
            {
                RopeSegments[i] = prevSegments[i];
            }
            else
            {
                RopeSegments[i].CurrentPos = secondTransform.position;
                RopeSegments[i].PreviousPos = secondTransform.position;
                RopeSegments[i].Acceleration = float3.zero;
            }
        }
    }

    protected override void UpdateRopePhysics()
    {
        CachedSegmentCount = SegmentCount;

        // Skips the step while the arrays do not match the current count, which keeps the loops
        // below in bounds.
        if (RopeSegments.Length != CachedSegmentCount)
            return;

        if (firstTransform != null)
            CachedFirstPos = firstTransform.position;

        if (secondTransform != null)
            CachedSecondPos = secondTransform.position;

        var deltaTime = Time.fixedDeltaTime;
        var totalResist = resist * dampening;

        var time = Time.time;
        for (var i = 1; i < CachedSegmentCount; i++)
        {
            // Neighbouring segments are offset by _noiseScale radians, and the wave moves with
            // _scrollSpeed. With both at 1, strength 1 and time 0, segment 1 gets about 0.84
            // upward and segment 2 about 0.91. This vector is passed where the base class passes
            // gravity.
            _velocities[i] = Up * (Mathf.Sin(time * _scrollSpeed + i * _noiseScale) * _noiseStrength);
            BurstOptimizedRopePhysics.UpdateSegment(
                ref RopeSegments[i],
                ref _velocities[i],
                totalResist,
                deltaTime);
        }

        for (var i = 0; i < constraintIterations; i++)
            ApplyConstraints();
    }

    protected override void Awake()
    {
        // Gravity is zero here, and this Awake does not capture color keys.
        GravityVector = new(0f, 0f, 0f);
        InitializeRope();
    }

    protected override void InitializeRope()
    {
        _velocities = new float3[SegmentCount];
        base.InitializeRope();
        Visible = true;
    }

    public void SetTraitRope(Transform startTransform, Transform endTransform)
    {
        FirstTransform = startTransform;
        SecondTransform = endTransform;
    }

    public void SetTraitRope(Transform startTransform, Vector3 endPosition)
    {
        FirstTransform = startTransform;

        // The dummy is created once and parented to this rope, so later calls only move it.
        if (_dummyTarget == null)
        {
            _dummyTarget = new("RopeTarget_Dummy");
            _dummyTarget.transform.SetParent(transform);
        }

        _dummyTarget.transform.position = endPosition;
        SecondTransform = _dummyTarget.transform;
    }

    protected override void FixedUpdate()
    {
        // The length is adjusted before the physics step, so the arrays already match the new
        // count when UpdateRopePhysics checks it.
        AdjustmentLength();
        base.FixedUpdate();
    }

    protected virtual void AdjustmentLength()
    {
        if (FirstTransform == null || SecondTransform == null) return;

        var currentAdjustedLength = Vector3.Distance(FirstTransform.position, SecondTransform.position);
        // Adds up to 2 units of slack once the endpoints are more than 3 apart: distance 2 stays
        // 2, 8 becomes 9, and 13 or more gains the full 2.
        currentAdjustedLength += 2f * Mathf.Clamp((currentAdjustedLength - 3f) / 10f, 0f, 1f);

        if (currentAdjustedLength <= 0f) return;

        // 거리가 변경된 경우만 업데이트
        if (Mathf.Abs(currentAdjustedLength - _lastAdjustedDistance) < 0.001f)
            return;

        _lastAdjustedDistance = currentAdjustedLength;

        RuntimeChangeableLength = currentAdjustedLength;
    }
}
