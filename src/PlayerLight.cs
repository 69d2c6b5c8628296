/*
 * Fades the local player's light with the day cycle. Once the local player initializes outside the
 * Lobby scene, the light follows each day-cycle status change, and both subscriptions are removed
 * on destroy.
 */
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;

public class PlayerLight : MonoBehaviour
{
    private LightController _controller;
    
    private void Start()
    {
        _controller = GetComponent<LightController>();
        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            // Without a day-cycle manager at start, the light never reacts to cycle changes.
            PlayerManager.OnLocalPlayerInitialized += Initialize;
        }
    }

    private void OnDestroy()
    {
        PlayerManager.OnLocalPlayerInitialized -= Initialize;
        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging -= LightOn;
        }
    }

    void Initialize()
    {
        if (SceneManager.GetActiveScene() == SceneManager.GetSceneByName("Lobby")) return;
        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging += LightOn;
        }
    }

    private void LightOn(DayCycleType cycleType)
    {
        if (!NetworkSingleton<DayCycleManager>.IsExist) return;
        // Night sets intensity 0.5 and any other cycle 0.2, reached over the manager's change
        // duration.
        _controller.SetIntensity(cycleType.Equals(DayCycleType.Night) ? 0.5f : 0.2f, NetworkSingleton<DayCycleManager>.Instance.ChangeDuration);
    }
}
