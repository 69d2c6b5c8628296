/*
 * Reparents this object under the serialized transform each time it is enabled.
 */
using UnityEngine;

public class SetParentOnEnable : MonoBehaviour
{
    [SerializeField] private Transform _parentTransform;

    private void OnEnable()
    {
        transform.SetParent(_parentTransform);
    }
}
