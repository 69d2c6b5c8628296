/*
 * Computes the centers of small circles packed inside a larger area around a point. They are laid
 * out in concentric rings spaced one small-circle diameter apart. Each ring is squashed vertically
 * by YRatio, so the whole area forms a flattened ellipse that matches the floor angle.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class CircleCircleHolder : MonoBehaviour
{
    [SerializeField] private float _startAngle = 0f;
    [SerializeField] private float _closeAttackRange = 2;
    [SerializeField] private float _floorAngle = 45f;
    /// <summary>
    /// 원형 영역의 반지름
    /// </summary>
    [SerializeField] private float _circleRadius = 5f;

    /// <summary>
    /// 스나이핑 공격에 사용하는 작은 원의 반지름
    /// </summary>
    [SerializeField] private float _smallCircleRadius = 0.5f;
    
    /// <summary>
    /// This returns the small-circle radius, not _circleRadius.
    /// </summary>
    public float CircleRadius => _smallCircleRadius;
    /// <summary>
    /// Example: a 45 degree floor gives a ratio of about 0.707.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    public List<Vector2> GetFilledCirclePositions(Vector2 centerPosition, float maxRadius, float smallCircleRadius, float startAngle = 0f)
    {
        var positions = new List<Vector2> { centerPosition }; //중앙(원점) 포함

        float offsetRadius = smallCircleRadius * 2f;
        float radiusStep = offsetRadius;

        for (float r = radiusStep; r <= maxRadius; r += radiusStep)
        {
            // Example: with a small radius of 0.5, the ring at r = 1 holds floor(2π) = 6 points
            // and the ring at r = 2 holds 12.
            int countInRing = Mathf.FloorToInt((2 * Mathf.PI * r) / offsetRadius);
            if (countInRing <= 0)
                continue;
            
            // Odd rings are turned by half their angular step so neighbouring rings stagger.
            // Example: ring 1 with 6 points is offset by 30 degrees, half of its 60 degree step,
            // while ring 2 gets no offset.
            float diffStart = r / offsetRadius % 2 * (180 / (float)countInRing);
            for (int i = 0; i < countInRing; i++)
            {
                float angle = (startAngle + diffStart + (360f / countInRing) * i) * Mathf.Deg2Rad;
                Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * YRatio) * r;
                Vector2 pos = centerPosition + offset;

                if (Vector2.Distance(centerPosition, pos) <= maxRadius)
                {
                    positions.Add(pos);
                }
            }
        }

        return positions;
    }

    public List<Vector2> GetCurrentFilledCirclePositions()
    { 
        // Positions are centered on this object's position at the moment of the call.
        return GetFilledCirclePositions(transform.position, _circleRadius, _smallCircleRadius, _startAngle);
    }

    private void OnDrawGizmosSelected()
    {  
    }
}
