/*
 * Caches the UpdatableText on this object or its children at Awake, for subclasses.
 */
using UnityEngine;

public abstract class ResourceInfoUIBase : MonoBehaviour
{
    protected UpdatableText UpdatableText;

    protected virtual void Awake()
    {
        UpdatableText = GetComponentInChildren<UpdatableText>();
    }
}
