/*
 * Scene-lifetime singleton over the required Light2D that exposes its intensity for other code to
 * read and set.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

[SingletonLifeTime(LifeTime.Scene)]
[RequireComponent(typeof(Light2D))]
public class GlobalLight : MonoSingleton<GlobalLight>
{
    private Light2D _light;

    public float Intensity
    {
        get => _light.intensity;
        set => _light.intensity = value;
    }

    protected override void Awake()
    {
        base.Awake();
        _light = GetComponent<Light2D>();
    }
}
