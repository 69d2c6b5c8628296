/*
 * Scales every tracked 2D light by an animation curve evaluated at the day cycle's normalized
 * time, so lights follow the day. Lights are collected from the scene on Awake, skipping those
 * tagged IgnoreLight, and later from each added player and each registered item. Each light's
 * intensity at registration is kept as its baseline and multiplied by the curve every frame. A
 * light carrying GlobalLight is held aside and never scaled.
 */
using System.Collections.Generic;
using CyvaVan;
using UnityEngine;
using UnityEngine.Rendering.Universal;

[SingletonLifeTime(LifeTime.Scene)]
public class LightingManager : MonoSingleton<LightingManager>
{
    [SerializeField] private AnimationCurve intensityCurve = AnimationCurve.Linear(0, 1f, 1, 1f);
    private readonly List<Light2D> _lights = new();
    /// <summary>
    /// Baseline intensity per light; TryAdd keeps the first recorded value, so re-adding a light
    /// does not rebase it on an already scaled intensity.
    /// </summary>
    private readonly Dictionary<Light2D, float> _intensityDict = new();
    private Light2D _globalLight;
    private float _normalizedTime;
    public float CurveValue => intensityCurve.Evaluate(_normalizedTime);

    protected override void Awake()
    {
        base.Awake();
        PlayerManager.OnPlayerAdded += OnPlayerAdded;
        InitializeLights();
        ItemManager.OnItemRegistered += OnItemRegistered;
    }

    private void OnItemRegistered(Item item)
    {
        foreach (var light in item.GetComponentsInChildren<Light2D>())
        {
            AddLight(light);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        PlayerManager.OnPlayerAdded -= OnPlayerAdded;
        ItemManager.OnItemRegistered -= OnItemRegistered;
    }

    private void Update()
    {
        if (!NetworkSingleton<DayCycleManager>.IsExist)
            return;
        _normalizedTime = NetworkSingleton<DayCycleManager>.Instance.DayNormalizedTime;
        UpdateLightIntensities(_normalizedTime);
    }

    public void UpdateLightIntensities(float normalizedTime)
    {
        _normalizedTime = normalizedTime;
        float curveValue = intensityCurve.Evaluate(_normalizedTime);
        // Iterates backwards so removing destroyed lights does not skip entries; Unity's null
        // check catches destroyed objects, whose references still work as dictionary keys.
        for (int i = _lights.Count - 1; i >= 0; i--)
        {
            var light = _lights[i];
            if (light == null)
            {
                _intensityDict.Remove(light);
                _lights.RemoveAt(i);
                continue;
            }

            // Example: baseline 1.5 and curve value 0.4 give intensity 0.6.
            light.intensity = curveValue * _intensityDict[light];
        }
    }
    
    private void AddLight(Light2D light)
    {
        if(light.TryGetComponent<GlobalLight>(out GlobalLight _))
        {
            _globalLight = light;
            return;
        }
        _intensityDict.TryAdd(light, light.intensity);
        _lights.Add(light);
        light.intensity = _intensityDict[light] * CurveValue;
    }
    

    private void OnPlayerAdded(PlayerObjectController player)
    {
        var lights = player.GetComponentsInChildren<Light2D>();
        foreach (var light in lights)
        {
            AddLight(light);
        }
    }

    private void InitializeLights()
    {
        var lights = FindObjectsByType<Light2D>(FindObjectsSortMode.InstanceID);
        foreach (var light in lights)
        {
            if(light.tag == "IgnoreLight") continue;
            AddLight(light);
        }
    }
}
