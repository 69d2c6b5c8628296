/*
 * Simulates a string as a rope of segments stretched between two end transforms, optionally pinned
 * near its centre to a third transform. InitializeRope lays the segments out once,
 * ApplyConstraints pins the centre segment before the base constraints run, and DrawRope copies
 * segment positions into the line renderer with both ends snapped to the live end transforms. When
 * either end is missing or inactive, the rope is hidden instead of drawn.
 */
using UnityEngine;
using Unity.Profiling;
using ZLinq;

[IgnoredByDeepProfiler]
public class BowRope : Rope
{
    [SerializeField] private int _segmentCount = 10;
    [SerializeField] private Transform middleTransform;

    protected override int SegmentCount => _segmentCount;
    public Transform MiddleTransform
    {
        get => middleTransform;
        set => middleTransform = value;
    }
    
    public bool ApplyMiddleTransform => middleTransform != null;
    
    protected override void InitializeRope()
    {
        RopeSegments = new RopeSegment[SegmentCount];
        Vector3 pos = firstTransform.position;
        for (int i = 0; i < SegmentCount; i++)
        {
            RopeSegments[i] = new RopeSegment(pos);
            if (firstTransform != null && secondTransform != null)
            {
                // The interpolation factor runs from 0 to 1 across the segments; with 10 segments
                // it is i / 9.
                pos.x = Mathf.Lerp(firstTransform.position.x, secondTransform.position.x, (float)i / (SegmentCount - 1));
                pos.y = Mathf.Lerp(firstTransform.position.y, secondTransform.position.y, (float)i / (SegmentCount - 1));
            }
            else
            {
                // Without both ends, segments hang downward, each step dropping DistancePerSegment
                // times the index, so the gaps grow along the rope.
                pos.y -= DistancePerSegment * i;
            }
        }
    }

    protected override void ApplyConstraints()
    {
        // At least 3 segments are needed so that the indices SegmentCount/2 - 1 and SegmentCount/2
        // + 1 stay inside the array.
        if (RopeSegments.Count() != SegmentCount || SegmentCount < 3)
            return;
        
        if (ApplyMiddleTransform)
            RopeSegments[SegmentCount/2+1].CurrentPos = middleTransform.position + middleTransform.rotation * new Vector3(0.01f,-0.08f,0);
        
        base.ApplyConstraints();
    }

    protected override void DrawRope()
    {
        if (firstTransform == null || !firstTransform.gameObject.activeSelf || secondTransform == null || !secondTransform.gameObject.activeSelf)
        {
            Visible = false;
            return;
        }

        Visible = true;
        Vector3[] ropePositions = new Vector3[SegmentCount];
        for (int i = 0; i < SegmentCount; i++)
            ropePositions[i] = RopeSegments[i].CurrentPos;
        
        ropePositions[0] = firstTransform.position;
        ropePositions[SegmentCount-1] = secondTransform.position;
        
        if (ApplyMiddleTransform)
            ropePositions[SegmentCount/2] = Vector2.Lerp(ropePositions[SegmentCount/2+1],ropePositions[SegmentCount/2-1],0.5f);
            
        
        lineRenderer.positionCount = ropePositions.Length;
        lineRenderer.SetPositions(ropePositions);
    }
}
