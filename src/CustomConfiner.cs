using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Keeps the camera's view inside a 2D bounding shape. A change of the correction is eased in over
/// Damping seconds; InvalidateBoundDamp makes the next correction apply at once (e.g. on a new
/// map's bounds).
/// </summary>
public class CustomConfiner : CinemachineExtension
{
    public Collider2D BoundingShape2D;
    public float Damping;

    private Vector3 _correction;
    private bool _isDampInvalid = true;

    public void InvalidateBoundDamp() => _isDampInvalid = true;

    protected override void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam,
        CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
    {
        if (stage != CinemachineCore.Stage.Body || BoundingShape2D == null) return;

        var bounds = BoundingShape2D.bounds;
        var halfHeight = state.Lens.OrthographicSize;
        var halfWidth = halfHeight * (Camera.main ? Camera.main.aspect : 16f / 9f);
        var position = state.RawPosition;
        var correction = new Vector3(
            Confine(position.x, bounds.min.x + halfWidth, bounds.max.x - halfWidth),
            Confine(position.y, bounds.min.y + halfHeight, bounds.max.y - halfHeight),
            position.z) - position;

        _correction = _isDampInvalid || Damping <= 0f
            ? correction
            : Vector3.Lerp(_correction, correction, 1f - Mathf.Exp(-deltaTime / Damping));
        _isDampInvalid = false;
        state.RawPosition = position + _correction;
    }

    // A view wider than the bounds stays centred on them.
    private static float Confine(float value, float min, float max) =>
        min > max ? (min + max) / 2f : Mathf.Clamp(value, min, max);
}
