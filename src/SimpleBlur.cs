/*
 * Copies the camera image through the background material in OnRenderImage, also in edit mode.
 */
using UnityEngine;

[ExecuteInEditMode]
public class SimpleBlur : MonoBehaviour
{
    public Material background;

    void OnRenderImage( RenderTexture src, RenderTexture dst )
    {
        Graphics.Blit( src, dst, background );
    }
}
