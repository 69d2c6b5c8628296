/*
 * Sweeps one arc, or two opposite arcs, around the skill's current center and fires at the given
 * positions whose bearing falls inside them. ExecuteRotatingArcPattern advances a rotation angle
 * at _rotationSpeed degrees per second on a fixed tick of _fireInterval. Each tick it has
 * FilterPositionsToArcOptimized clear and refill two reused result lists, then shoots everything
 * in them. Once the sweep time has passed, ExecutePattern waits for the skill's fall and scatter
 * times and raises OnAttackEnd. NormalizeAngle keeps angles in the 0 to 360 range the arc test
 * compares in.
 */
using System.Collections.Generic;
using UnityEngine;
using Cysharp.Threading.Tasks;

[System.Serializable]
public class SpikeRotatingArcScatterPattern : ScatterPatternBase
{
    [Header("회전 아크 설정")]
    [SerializeField] private float _arcAngle = 60f;
    [SerializeField] private float _rotationSpeed = 90f;
    [SerializeField] private float _fireInterval = 0.1f;
    [SerializeField] private float _radius = 5f;
    [SerializeField] private int _totalRotations = 3;
    [SerializeField] private bool _dualArc = true;
    /// <summary>
    /// Number of opening ticks fired with the full-warning flag; later ticks pass false.
    /// </summary>
    [SerializeField] private int _warningCount = 3;
    public float ArcAngle
    {
        get => _arcAngle;
        set => _arcAngle = Mathf.Clamp(value, 0f, 360f);
    }
    
    public float RotationSpeed
    {
        get => _rotationSpeed;
        set => _rotationSpeed = Mathf.Max(0f, value);
    }
    
    public float FireInterval
    {
        get => _fireInterval;
        set => _fireInterval = Mathf.Max(0f, value);
    }
    
    public float Radius
    {
        get => _radius;
        set => _radius = Mathf.Max(0.1f, value);
    }
    
    public int TotalRotations
    {
        get => _totalRotations;
        set => _totalRotations = Mathf.Max(1, value);
    }
    
    public bool DualArc
    {
        get => _dualArc;
        set => _dualArc = value;
    }
    
    public override async UniTask ExecutePattern(IScatterSkill skill, List<Vector2> positions)
    {
        // An empty list returns before OnAttackEnd is raised.
        if (positions.Count == 0)
        {
            return;
        }
        
        await ExecuteRotatingArcPattern(skill, positions);

        await UniTask.WaitForSeconds(skill.FirstBulletFallDuration + skill.ScatterWaitTime, cancellationToken: skill.GetCancellationToken());
        OnAttackEnd?.Invoke();
    }
    
    private async UniTask ExecuteRotatingArcPattern(IScatterSkill skill, List<Vector2> originalPositions)
    {
        // The center is read once, so the sweep stays anchored here for its whole run.
        Vector2 centerPos = skill.GetCurrentCenterPosition();
        float currentRotation = 0f;
        float rotationPerSecond = _rotationSpeed;
        
		// Sweep time in seconds: 3 rotations at 90 degrees per second gives 3 * 360 / 90 = 12 s.
		float executionTime = (_totalRotations * 360f) / rotationPerSecond;
        float elapsedTime = 0f;

        // Allocated once and refilled every tick; the second list exists only when _dualArc is
        // set.
        var arcPositions1 = new List<Vector2>(originalPositions.Count);
        var arcPositions2 = _dualArc ? new List<Vector2>(originalPositions.Count) : null;
        float arcHalfAngle = _arcAngle * 0.5f;
        int attackCount = 0;


        // Time advances by the configured interval rather than measured time, so 12 s at 0.1 s
        // gives about 120 ticks whatever the frame delays.
        while (elapsedTime < executionTime)
        {
            attackCount++;
            bool isFullWarning = attackCount <= _warningCount;
            
            // The angle is derived from elapsed time each tick, so 1.5 s at 90 degrees per second
            // gives 135.
            currentRotation = (elapsedTime * rotationPerSecond) % 360f;
            
            FilterPositionsToArcOptimized(originalPositions, centerPos, currentRotation, arcHalfAngle, arcPositions1);
            for (int i = 0; i < arcPositions1.Count; i++)
            {
                skill.ShotBulletToTarget(arcPositions1[i], isFullWarning);
            }
            
            if (_dualArc && arcPositions2 != null)
            {
                // The mirrored arc points the opposite way, so 300 becomes 120.
                float oppositeRotation = (currentRotation + 180f) % 360f;
                FilterPositionsToArcOptimized(originalPositions, centerPos, oppositeRotation, arcHalfAngle, arcPositions2);
                for (int i = 0; i < arcPositions2.Count; i++)
                {
                    skill.ShotBulletToTarget(arcPositions2[i], isFullWarning);
                }
            }
            
            await UniTask.WaitForSeconds(_fireInterval, cancellationToken: skill.GetCancellationToken());
            elapsedTime += _fireInterval;
        }
    }
    
    /// <summary>
    /// Keeps the positions whose bearing from center, in degrees counter-clockwise from +x, lies
    /// within arcHalfAngle of currentRotation, writing them into resultList after clearing it.
    /// </summary>
    private void FilterPositionsToArcOptimized(List<Vector2> positions, Vector2 center, float currentRotation, float arcHalfAngle, List<Vector2> resultList)
    {
        resultList.Clear();
        float startAngle = currentRotation - arcHalfAngle;
        float endAngle = currentRotation + arcHalfAngle;

        startAngle = NormalizeAngle(startAngle);
        endAngle = NormalizeAngle(endAngle);

        // After normalizing, a start above the end means the arc straddles 0 degrees: rotation 10
        // with half-angle 30 gives start 340 and end 40, so a point at 350 qualifies through the
        // OR branch.
        bool crossesZero = startAngle > endAngle;
        
        for (int i = 0; i < positions.Count; i++)
        {
            var pos = positions[i];
            Vector2 dir = pos - center;
            // Atan2 returns -180 to 180, which normalization moves into 0 to 360.
            float posAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            posAngle = NormalizeAngle(posAngle);

            bool isInArc = crossesZero ? 
                (posAngle >= startAngle || posAngle <= endAngle) :
                (posAngle >= startAngle && posAngle <= endAngle);
            
            if (isInArc)
            {
                resultList.Add(pos);
            }
        }
    }
    
    /// <summary>
    /// Shifts by 360 only once, so results land in [0, 360) only for inputs from -360 up to 720;
    /// the angles passed here stay within that range for arc angles up to 360.
    /// </summary>
    private static float NormalizeAngle(float angle)
    {
        if (angle < 0)
        {
            angle += 360f;
            return angle;
        }

        if (angle >= 360f)
        {
            angle -= 360f;
            return angle;
        }

        return angle;
    }
    
    /// <summary>
    /// Allocating wrapper around FilterPositionsToArcOptimized that uses the configured _arcAngle.
    /// </summary>
    private List<Vector2> FilterPositionsToArc(List<Vector2> positions, Vector2 center, float currentRotation)
    {
        var filteredPositions = new List<Vector2>(positions.Count);
        float arcHalfAngle = _arcAngle * 0.5f;
        
        FilterPositionsToArcOptimized(positions, center, currentRotation, arcHalfAngle, filteredPositions);
        return filteredPositions;
    }
    
    /// <summary>
    /// Places count points at radius from center, spread evenly across _arcAngle and centered on
    /// the midpoint of startAngle and endAngle, each passed through WorldBound.Clamp; the span
    /// comes from _arcAngle, not from the two angles.
    /// </summary>
    private List<Vector2> GenerateArcPositions(Vector2 center, float startAngle, float endAngle, int count, float radius)
    {
        var positions = new List<Vector2>();
        
        // A zero or negative count yields an empty list.
        if (count <= 0)
        {
            return positions;
        }
        
        startAngle = startAngle % 360f;
        endAngle = endAngle % 360f;
        
        float angleSpan = _arcAngle;
        
        for (int i = 0; i < count; i++)
        {
            // With count 3, arc angle 60, start 0 and end 60, positions 0, 0.5 and 1 give offsets
            // -30, 0 and 30 around 30, so angles 0, 30 and 60; a single point sits at the
            // midpoint.
            float normalizedPosition = count > 1 ? (float)i / (count - 1) : 0.5f;
            
            float offsetFromCenter = (normalizedPosition - 0.5f) * angleSpan;
            float currentAngle = ((startAngle + endAngle) * 0.5f + offsetFromCenter) * Mathf.Deg2Rad;
            
            Vector2 direction = new Vector2(Mathf.Cos(currentAngle), Mathf.Sin(currentAngle));
            Vector2 position = center + direction * radius;
            position = WorldBound.Clamp(position);
            
            positions.Add(position);
        }
        
        return positions;
    }
}
