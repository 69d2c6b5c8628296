/*
 * Every frame, points this object's x axis from the first target to the second in the XY plane.
 */
using UnityEngine;

public class TargetRotationCopier : MonoBehaviour
{
    [SerializeField]
    private Transform _targetTransform;
    
    [SerializeField]
    private Transform _secondTargetTransform;

    private void Update()
    {
        Vector3 direction = _secondTargetTransform.position - _targetTransform.position;
        direction.z = 0f;

        // Skips nearly coincident targets (under about 0.03 apart) and keeps the last heading.
        if (direction.sqrMagnitude > 0.001f)
        {
            transform.right = direction;
        }
    }
}
