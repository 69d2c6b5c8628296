using UnityEngine;
using Unity.Cinemachine;

/// <summary>
/// An add-on module for CinemachineVirtualCamera that locks the camera's Z
/// co-ordinate to a fixed value.
/// </summary>
[SaveDuringPlay]
[AddComponentMenu("")] // Hide in menu
public class LockCameraY : CinemachineExtension
{
    /// <summary>
    /// Lock the camera's Z position to this value
    /// </summary>
    [Tooltip("Lock the camera's Z position to this value")]
    public float m_ZPosition = -10;

    protected override void PostPipelineStageCallback(
        CinemachineVirtualCameraBase vcam,
        CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
    {
        // Applied at Finalize so no later stage overrides the depth; the class name says Y, but Z
        // is what it locks.
        if (stage == CinemachineCore.Stage.Finalize)
        {
            Vector3 pos = state.RawPosition;
            pos.z = m_ZPosition;
            state.RawPosition = pos;
        }
    }
}
