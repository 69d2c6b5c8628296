/*
 * When taken from the pool, asks PillarCameraAndUI to show its UI with a camera following this
 * object at the configured size and vertical offset, with no progress circle (index -1). Unless
 * useOnUnderworld is set, this is skipped while the Underworld singleton exists and reports being
 * in the underworld.
 */
using Floor;
using UnityEngine;

public class OnSpawnedCameraFocus : MonoBehaviour, IPoolSpawn
{
    [SerializeField] private float cameraSize = 5f;
    [SerializeField] private float yOffset = 1f;
    [SerializeField] private bool useOnUnderworld = false;
    public void OnSpawned()
    {
        if (useOnUnderworld)
        {
            MonoSingleton<PillarCameraAndUI>.Instance.ShowUI(
                this.transform,
                index: -1,
                isFollowing: true,
                cameraSize: cameraSize,
                yOffset: yOffset
            );
            return;
        }

        if (NetworkSingleton<Underworld>.IsExist == false || NetworkSingleton<Underworld>.Instance.IsUnderworld.CurrentValue == false)
        {
            MonoSingleton<PillarCameraAndUI>.Instance.ShowUI(
                this.transform,
                index: -1,
                isFollowing: true,
                cameraSize: cameraSize,
                yOffset: yOffset
            );
        }
    }
}
