/*
 * Switches global mask lights off, except on entities, from Start until this object is destroyed.
 */
using UnityEngine;

public class MapMaskLightController : MonoBehaviour
{
    private void Start()
    {
        MaskLight.SetGlobalEnabledExceptEntity(false);
    }

    private void OnDestroy()
    {
        MaskLight.SetGlobalEnabledExceptEntity(true);
    }
}
