/*
 * Simulates a hanging rope with Verlet integration and draws it through a LineRenderer. SetLength
 * lays out points hanging straight down from the renderer's transform, with point 0 as the anchor
 * and the last point as the free end. Each FixedUpdate copies the lists into native arrays and
 * runs a parallel job that applies damping, gravity and queued forces. A second job then pulls
 * neighbours back to pointDistance, point 0 is pinned to the transform, and the results are copied
 * back. Update redraws the points, and Move, ForceMove and AddForceAtLength push the free end or
 * an inner point between steps.
 */
using System.Collections.Generic;
using System.Linq;
using R3;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using ZLinq;

public class EndingRopePhysics : MonoBehaviour, IPoolable
{
    /// <summary>
    /// SetLength overwrites this on Awake and on every spawn, so a serialized value does not
    /// survive.
    /// </summary>
    [SerializeField] private int positionCount;
    [Header("Ending Rope Physics")]
    [SerializeField] private float pointDistance = 0.2f;
    /// <summary>
    /// Multiplies the implied velocity every step, so values below 1 damp swinging.
    /// </summary>
    [SerializeField] private float resist = 0.83f;
    [SerializeField] private float length = 5;
    [SerializeField] private float gravity = -9.81f;
    private bool _physicsApplied;


    /// <summary>
    /// Verlet state: a point's velocity is never stored and is read as now minus old.
    /// </summary>
    private List<Vector3> _nowPositions = new();
    private List<Vector3> _oldPositions = new();

    /// <summary>
    /// Per-point forces queued by AddForceAtLength, used for one physics step and then zeroed.
    /// </summary>
    private List<Vector3> _addedForces = new();
    [SerializeField] private LineRenderer _lineRenderer;

    public LineRenderer LineRenderer => _lineRenderer;
    public int PositionCount => positionCount;


    private void Awake()
    {
        ResetPositions();
    }

    public void OnSpawned()
    {
        ResetPositions();
        DrawVine();
    }

    public void OnDespawned()
    {
    }

    /// <summary>
    /// Points from the free end toward the anchor, and is zero when the rope has fewer than two
    /// points.
    /// </summary>
    public Vector2 LastRopeDirection
    {
        get
        {
            if (positionCount < 2)
            {
                return Vector2.zero;
            }
            var anchor = _nowPositions[0];
            var end = _nowPositions[_nowPositions.Count - 1];
            return (anchor - end).normalized;
        }
    }



    private void FixedUpdate()
    {
        VinePhysics();
    }

    public void ResetPositions()
    {
        _physicsApplied = false;
        // Leaves the renderer empty until the next DrawVine.
        _lineRenderer.positionCount = 0;
        SetLength(length);
    }

    private void Update()
    {
        DrawVine();
    }

    public void SetLength(float length)
    {
        // Example: length 5 and pointDistance 0.2 give 25 segments, so 26 points.
        positionCount = Mathf.RoundToInt(length / pointDistance) + 1;

        _nowPositions.Clear();
        _oldPositions.Clear();
        _addedForces.Clear();

        for (int i = 0; i < positionCount; i++)
        {
            // Old and now positions start equal, so the rope starts at rest. Example: i = 3 sits
            // 0.6 below the transform and 0.03 to the side.
            var pos = LineRenderer.transform.position + new Vector3(i / 100f, -pointDistance * i, 0);
            _nowPositions.Add(pos);
            _oldPositions.Add(pos);
            _addedForces.Add(Vector3.zero);
        }
    }

    /// <summary>
    /// When not the zero vector, it is drawn as one extra point past the anchor end; a StartPos
    /// exactly at the origin counts as unset.
    /// </summary>
    public Vector3 StartPos;

    private void DrawVine()
    {
        // After reversing, the free end is drawn first and the anchor last; the anchor is then
        // snapped to the transform so the drawing follows it between physics steps.
        var positions = _nowPositions.AsValueEnumerable().Reverse().ToList();

        if (positionCount > 0)
        {
            positions[positions.Count - 1] = LineRenderer.transform.position;
        }

        if (StartPos != default)
        {
            positions.Add(StartPos);
        }
        
        LineRenderer.positionCount = positions.Count;
        LineRenderer.SetPositions(positions.ToArray());
    }

    public void Move(Vector3 force)
    {
        if (_nowPositions.Count == 0)
        {
            return;
        }
        var forceMag = force.magnitude;
        var direction = _nowPositions[0] - _nowPositions[_nowPositions.Count - 1];
        // Blends the push with the direction toward the anchor and keeps the original magnitude.
        // The Vector2 conversion drops z. Example: force (10,0,0) on a rope hanging straight down
        // gives (1,0.8), clamped to about (0.78,0.62), so the end moves about (7.8,6.2,0).
        force = Vector2.ClampMagnitude((force.normalized + direction.normalized * 0.8f), 1) * forceMag;
        // Only the now position moves, so the displacement also becomes velocity on the next
        // Verlet step.
        _nowPositions[_nowPositions.Count - 1] += force;
    }

    public void ForceMove(Vector3 force)
    {
        if (_nowPositions.Count == 0)
        {
            return;
        }
        _nowPositions[_nowPositions.Count - 1] += force;
    }

    public void AddForceAtLength(float lengthFromStart, Vector3 force)
    {
        if (_nowPositions.Count == 0 || _addedForces.Count != _nowPositions.Count)
        {
            return;
        }

        // The clamp keeps index 0 from ever receiving force. Example: 0.65 / 0.2 = 3.25 rounds to
        // point 3.
        var forceAtIndex = Mathf.Clamp(Mathf.RoundToInt(lengthFromStart / pointDistance), 1, _nowPositions.Count - 1);
        _addedForces[forceAtIndex] += force;
    }

    public (Vector3 Position, Quaternion Rotation) GetPositionAndRotationAtLength(float lengthFromStart)
    {
        if (_nowPositions.Count < 2)
        {
            return (Vector3.zero, Quaternion.identity);
        }
        
        var index = Mathf.Clamp(Mathf.RoundToInt(lengthFromStart / pointDistance), 1, _nowPositions.Count - 1);
        var nowPos = _nowPositions[index];
        var prevPos = _nowPositions[index - 1];
        Vector3 direction;
        if (index < _nowPositions.Count - 1)
        {
            var nextPos = _nowPositions[index + 1];
            // Inner points use their two neighbours for a smoother direction; the free end falls
            // back to its last segment.
            direction = (prevPos - nextPos).normalized;
        }
        else
        {
            direction = (prevPos - nowPos).normalized;
        }
        // Rotates local up so that it points toward the anchor side of the rope.
        var rotation = Quaternion.FromToRotation(Vector3.up, direction);
        return (nowPos, rotation);
    }

    private void VinePhysics()
    {
        if (positionCount <= 1)
        {
            return;
        }
        // TempJob allocations must be disposed within a few frames, which the end of this method
        // does.
        var nowPositions = new NativeArray<Vector3>(_nowPositions.ToArray(), Allocator.TempJob);
        var oldPositions = new NativeArray<Vector3>(_oldPositions.ToArray(), Allocator.TempJob);
        var addedForces = new NativeArray<Vector3>(_addedForces.ToArray(), Allocator.TempJob);
        var gravityVector = new Vector3(0, gravity, 0);
        
        _physicsApplied = true;

        var velocityJob = new VelocityJob()
        {
            NowPositions = nowPositions,
            OldPositions = oldPositions,
            AddedForces = addedForces,
            Resist = resist,
            GravityVector = gravityVector,
            DeltaTime = Time.fixedDeltaTime
        };
        var velocityHandle = velocityJob.Schedule(nowPositions.Length, 32, default);
        // Completing right away lets the constraint pass and the copy-back below read the results
        // in the same step.
        velocityHandle.Complete();

        // clear forces
        for (int i = 0; i < _addedForces.Count; i++)
        {
            // Clearing after the job means each queued force acts for exactly one step.
            _addedForces[i] = Vector3.zero;
        }

        var segmentJob = new SegmentJob()
        {
            NowPositions = nowPositions,
            PointDistance = pointDistance
        };
        // Runs synchronously on the calling thread because each pass depends on the previous one.
        segmentJob.Run();

        // start pos
        if (nowPositions.Length > 0)
        {
            // The anchor is pinned in both the list and the native array, so the copy below keeps
            // it.
            _nowPositions[0] = LineRenderer.transform.position;
            nowPositions[0] = LineRenderer.transform.position;
        }

        if (_physicsApplied)
        {
            _nowPositions.Clear();
            _nowPositions.AddRange(nowPositions);

            _oldPositions.Clear();
            _oldPositions.AddRange(oldPositions);
        }

        nowPositions.Dispose();
        oldPositions.Dispose();
        addedForces.Dispose();
    }

    [BurstCompile]
    private struct VelocityJob : IJobParallelFor
    {
        public NativeArray<Vector3> NowPositions;
        public NativeArray<Vector3> OldPositions;
        [ReadOnly] public NativeArray<Vector3> AddedForces;

        public float Resist;
        public Vector3 GravityVector;
        public float DeltaTime;
        

        public void Execute(int index)
        {
            // The anchor never integrates; its position comes from the transform.
            if (index == 0)
            {
                return;
            }
        
            var nowPos = NowPositions[index];
            var oldPos = OldPositions[index];
            var velocity = (nowPos - oldPos) * Resist;
            var forces = GravityVector + AddedForces[index];

            // Example: at rest with gravity -9.81 and dt 0.02, a point drops 9.81 × 0.0004 ≈
            // 0.0039 in one step.
            var newPos = nowPos + velocity + forces * (DeltaTime * DeltaTime);

            OldPositions[index] = nowPos;
            NowPositions[index] = newPos;
        }
    }

    [BurstCompile]
    private struct SegmentJob : IJob
    {
        public NativeArray<Vector3> NowPositions;
        public float PointDistance;


        public void Execute()
        {
            var length = NowPositions.Length;
            // Fifty relaxation passes per step pull segment lengths close to PointDistance.
            for (int i = 0; i < 50; i++)
            {
                for (int j = 0; j < length - 1; j++)
                {
                    var pos1 = NowPositions[j];
                    var pos2 = NowPositions[j + 1];

                    var direction = pos1 - pos2;
                    var distance = direction.magnitude;
                    // Skips nearly coincident points, whose direction cannot be normalized.
                    if (distance < 0.0001f)
                    {
                        continue;
                    }
                    var difference = distance - PointDistance;
                    var displacement = direction.normalized * difference;
                    // The first segment moves only point 1 by the full error, so the anchor stays
                    // put. Other segments split it: a length of 0.3 against 0.2 moves each end
                    // 0.05 toward the other.
                    if (j == 0)
                    {
                        pos2 += displacement;
                        NowPositions[j + 1] = pos2;
                    }
                    else
                    {
                        pos1 -= displacement * 0.5f;
                        pos2 += displacement * 0.5f;
                        NowPositions[j] = pos1;
                        NowPositions[j + 1] = pos2;
                    }
                }
            }
        }
    }
}
