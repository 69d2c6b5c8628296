/*
 * While isFollowing is set, moves this object to the average position of all follow targets each
 * frame; targets at (0,0,0) and (4,2,0) give (2,1,0).
 */
using System.Collections.Generic;
using UnityEngine;

public class CranePositionSetter : MonoBehaviour
{
    [SerializeField]
    private List<Transform> followTargets = new List<Transform>();
    
    [SerializeField]
    private bool isFollowing;

    private void Update()
    {
        // The count check keeps the division from running on an empty list.
        if (isFollowing && followTargets.Count > 0)
        {
            var totalPosition = Vector3.zero;
            foreach (var target in followTargets)
            {
                totalPosition += target.position;
            }
            transform.position = totalPosition / followTargets.Count;
        }
    }
}
