/*
 * In Start, sets this camera's depthTextureMode to the configured flags.
 */
using UnityEngine;

[RequireComponent (typeof(Camera))]
public class EnableCameraDepthInForward : MonoBehaviour
{
    public DepthTextureMode cameraMode;

    void Start()
    {
        Set();
    }

    void Set()
    {
        GetComponent<Camera>().depthTextureMode = cameraMode;
    }
}
