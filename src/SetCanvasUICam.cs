/*
 * On pool spawn, renders each listed canvas in camera space through the shared UI camera.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class SetCanvasUICam : MonoBehaviour, IPoolSpawn
{
    [SerializeField] private Canvas[] _uiCanvases;

    public void OnSpawned()
    {
        foreach (Canvas c in _uiCanvases)
        {
            // Canvases already in camera space with a camera assigned are left unchanged.
            if (c.renderMode != RenderMode.ScreenSpaceCamera || c.worldCamera == null)
            {
                c.renderMode = RenderMode.ScreenSpaceCamera;
                c.worldCamera = Define.UICam;
            }
        }
    }
}
