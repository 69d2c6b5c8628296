/*
 * Makes the Cinemachine camera on this object follow whichever player is passed to BindPlayer.
 */
using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// 로컬 플레이어를 카메라에 바인드함
/// </summary>
public class BindPlayerToCamera : MonoBehaviour
{
    private CinemachineCamera _cinemachineCamera;

    private void Awake()
    {
        _cinemachineCamera = GetComponent<CinemachineCamera>();
    }

    public void BindPlayer(Player player)
    {
        // If the object has no such component, binding does nothing.
        if (_cinemachineCamera == null)
        {
            return;
        }

        _cinemachineCamera.SetFollow(player.transform);
    }
}
