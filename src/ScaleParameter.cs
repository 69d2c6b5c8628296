/*
 * Serializable duration and target scale for a scale tween, defaulting to 0.25 seconds and 1.1 on
 * x and y; each constructor overrides only the values it receives.
 */
using DG.Tweening;
using System;
using UnityEngine;

[Serializable]
public class ScaleParameter
{
    [field: SerializeField] public float Duration { get; set; } = 0.25f;

    [field: SerializeField] public Vector3 Scale { get; set; } = new Vector3(1.1f, 1.1f, 1);

    public ScaleParameter(float duration, Vector3 scale)
    {
        Duration = duration;
        Scale = scale;
    }
    public ScaleParameter(Vector3 scale)
    {
        Scale = scale;
    }

    public ScaleParameter(float duration)
    {
        Duration = duration;
    }

    public ScaleParameter()
    {
        
    }
}
