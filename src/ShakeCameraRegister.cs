/*
 * Links a pooled Cinemachine camera to the ShakeCamera singleton, registering it with its
 * serialized baseline amplitude on spawn and unregistering it on despawn.
 */
using Unity.Cinemachine;
using UnityEngine;

public class ShakeCameraRegister : MonoBehaviour, IPoolable
{
    [SerializeField] private float _basicStrength;
    private Unity.Cinemachine.CinemachineCamera _cinemachineCamera;

    /// <summary>
    /// Fetches the CinemachineCamera on first use and caches it for later spawn and despawn calls.
    /// </summary>
    private Unity.Cinemachine.CinemachineCamera CinemachineCamera =>
        _cinemachineCamera ?? (_cinemachineCamera = GetComponent<Unity.Cinemachine.CinemachineCamera>());

    public void OnDespawned()
    {
        ShakeCamera.Instance.UnregisterShakeCamera(CinemachineCamera);
    }

    public void OnSpawned()
    {
        ShakeCamera.Instance.RegisterShakeCamera(CinemachineCamera, _basicStrength);
    }
}
