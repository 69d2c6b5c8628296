/*
 * Copies the target's world rotation onto this object every frame.
 */
using UnityEngine;

public class RotationCopier : MonoBehaviour
{
    [SerializeField]
    private Transform _targetTransform;

    private void Update()
    {
        transform.rotation = _targetTransform.rotation;
    }
}
