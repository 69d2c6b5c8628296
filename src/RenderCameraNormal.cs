/*
 * Renders normalCamera with a replacement shader and pushes OverDrawColor to the global shader
 * property whenever inspector values change.
 */
using UnityEngine;

public class RenderCameraNormal : MonoBehaviour
{
    public Shader ReplacementShader;
    public Camera normalCamera;
    public Color OverDrawColor;

    void OnValidate()
    {
        Shader.SetGlobalColor("_OverDrawColor", OverDrawColor);
    }

    void Start()
    {
        // With the "RenderType" tag, each object uses the replacement subshader whose RenderType
        // matches its own, and objects without a match are not drawn.
        normalCamera.SetReplacementShader(ReplacementShader, "RenderType");
    }
}
