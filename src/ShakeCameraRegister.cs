using Unity.Cinemachine;
using UnityEngine;

public class ShakeCameraRegister : MonoBehaviour, IPoolable
{
    [SerializeField] private float _basicStrength;
    private CinemachineCamera _cinemachineCamera;

    /// <summary>
    /// The lookup is cached on first use, so spawn and despawn reach the same camera component.
    /// </summary>
    private CinemachineCamera CinemachineCamera =>
        _cinemachineCamera ?? (_cinemachineCamera = GetComponent<CinemachineCamera>());

    public void OnDespawned()
    {
        ShakeCamera.Instance.UnregisterShakeCamera(CinemachineCamera);
    }

    public void OnSpawned()
    {
        ShakeCamera.Instance.RegisterShakeCamera(CinemachineCamera, _basicStrength);
    }
}
