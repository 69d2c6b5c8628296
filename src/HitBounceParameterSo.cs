/*
 * Asset holding a hit-bounce animation curve, its duration and scale settings, created from the SO
 * menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "HitBounceParameter", menuName = "SO/HitBounceParameter")]
public class HitBounceParameterSo : ScriptableObject
{
    public AnimationCurve hitBounceCurve;
    public float duration;
    public float scale = 1.2f;
    public float scalePerRatio = 2f;
}
