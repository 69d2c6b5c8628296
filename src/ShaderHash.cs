/*
 * Caches Shader.PropertyToID ids for a few material properties, so material calls can use ints
 * instead of strings. Each name must match the shader property exactly.
 */
using UnityEngine;

public static class ShaderHash
{
    public static readonly int _Color = Shader.PropertyToID("_Color");
    public static readonly int _MainTex = Shader.PropertyToID("_MainTex");
    public static readonly int _Cutoff = Shader.PropertyToID("_Cutoff");
    public static readonly int _MaskEnabled = Shader.PropertyToID("_MaskEnabled");
    public static readonly int _OverlayTex = Shader.PropertyToID("_OverlayTex");
}
