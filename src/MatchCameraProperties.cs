/*
 * Copies the target camera's orthographic size onto this object's Camera every frame, so both keep
 * the same zoom.
 */
using UnityEngine;

public class MatchCameraProperties : MonoBehaviour
{
    [SerializeField] private Camera targetCamera;
    private Camera _camera;
    
    private void Awake()
    {
        _camera = GetComponent<Camera>();
    }

    private void Update()
    {
        _camera.orthographicSize = targetCamera.orthographicSize;
    }
}
