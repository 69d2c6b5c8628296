/*
 * Copies the target's world rotation each LateUpdate, after the Update calls.
 */
using UnityEngine;

public class TargetLockRotation : MonoBehaviour
{
    [SerializeField] private Transform _targetTransform;
    private void LateUpdate()
    {
        transform.rotation = _targetTransform.rotation;
    }
}
