/*
 * A static hub for display texts. Before the first scene loads, it loads the DisplayText prefab
 * and every DisplayTextPreset from Resources into a map keyed by TextType. It also hooks scene
 * loads so the cached canvas and the active-text set are dropped. Enabled texts are tracked so
 * they can be released together, effect resources are cached by location string, and preset builds
 * are forwarded to the scene's DisplayTextCanvas, which makes the network calls.
 */
using Cysharp.Text;
using CyvaVan.Util;
using Mirror;
using System;
using System.Collections.Generic;
using DisplayTextPresets;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class DisplayTextUtility
{
    public static DisplayText DisplayTextPrefab;
    private static DisplayTextCanvas _displayTextCanvas;
    public static DisplayTextCanvas DisplayTextCanvas
    {
        get
        {
            if (_displayTextCanvas == null)
            {
                // Finds the first active canvas lazily and caches it until the next scene load;
                // the result is null when no active canvas exists.
                _displayTextCanvas = UnityEngine.Object.FindFirstObjectByType<DisplayTextCanvas>(
                    FindObjectsInactive.Exclude);
            }
            return _displayTextCanvas;
        }
    }
    private static Dictionary<TextType, DisplayTextPreset> _presetDict = new();
    private static Dictionary<string, LazyResource<Effect>> _textEffectDict = new();
    private static readonly HashSet<DisplayText> _activeDisplayTexts = new();


    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Initialize()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
        DisplayTextPrefab = Resources.Load<DisplayText>("Prefab/DisplayText");
        var presets = Resources.LoadAll<DisplayTextPreset>("DisplayTextPresets");
        
        foreach (var preset in presets)
        {
            // Two preset assets sharing a TextType make startup throw, and the message names both
            // assets.
            if (!_presetDict.TryAdd(preset.textType, preset))
            {
                throw new Exception($"{preset.name} 's TextType {preset.textType} with {_presetDict[preset.textType].name} is overlap.");
            }
        }
    }

    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // The cached canvas and the tracked texts belong to the previous scene, so both are reset.
        _displayTextCanvas = null;
        _activeDisplayTexts.Clear();
    }

    public static void RegisterDisplayText(DisplayText displayText)
    {
        _activeDisplayTexts.Add(displayText);
    }
    
    public static void UnregisterDisplayText(DisplayText displayText)
    {
        _activeDisplayTexts.Remove(displayText);
    }

    public static void ReleaseAllDisplayTexts()
    {
        // The loop works on a copy because Release may disable a text, and its OnDisable would
        // remove it from the set while the set is being enumerated.
        foreach (var display in new List<DisplayText>(_activeDisplayTexts))
        {
            display.Release();
        }
        _activeDisplayTexts.Clear();
    }

    public static DisplayTextPreset GetPreset(TextType textType)
    {
        // Any TextType without a loaded preset throws instead of returning null.
        if (!_presetDict.ContainsKey(textType))
        {
            throw new Exception($"DisplayTextPreset of {textType} is not found.");
        }
        return _presetDict[textType];
    }

    public static Vector2 GetRandomPosition(float radiusMin = 0.3f, float radiusMax = 0.5f, float angleGap = 30f)
    {
        // The angle is measured from straight up, 90 ± angleGap degrees, which gives 60 to 120
        // degrees by default; for example, a roll of -30 gives 60 degrees, or (0.5, 0.866).
        float angle = (UnityEngine.Random.Range(-angleGap, angleGap) + 90) * Mathf.Deg2Rad;
        Vector2 pos = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        pos.Normalize();
        // The fan point is scaled by a radius between radiusMin and radiusMax, 0.3 to 0.5 by
        // default.
        float radius = UnityEngine.Random.Range(radiusMin, radiusMax);
        pos *= radius;
        return pos;
    }

    public static LazyResource<Effect> GetTextEffect(string effectLocation)
    {
        if (_textEffectDict.TryGetValue(effectLocation, out var effect))
        {
            return effect;
        }

        // A LazyResource is created from the location string once and cached, so repeated texts
        // with the same effect share one instance.
        LazyResource<Effect> newEffect = effectLocation;
        _textEffectDict.Add(effectLocation, newEffect);
        return newEffect;
    }

    /// <summary>
    /// Throws when the scene has no active canvas to carry the RPC.
    /// </summary>
    public static void RpcPresetBuild(TextType textType, DisplayTextData textData)
    {
        if (DisplayTextCanvas == null)
        {
            throw new Exception("DisplayTextNetworkHandler is not found.");
        }
        DisplayTextCanvas.RpcBuild(textType, textData);
    }
    
    public static void TargetPresetBuild(NetworkConnectionToClient target, TextType textType, DisplayTextData textData)
    {
        if (DisplayTextCanvas == null)
        {
            throw new Exception("DisplayTextNetworkHandler is not found.");
        }
        DisplayTextCanvas.TargetBuild(target, textType, textData);
    }

    public static void TargetPresetBuild(int playerId, TextType textType, DisplayTextData textData)
    {
        if (DisplayTextCanvas == null)
        {
            throw new Exception("DisplayTextNetworkHandler is not found.");
        }
        DisplayTextCanvas.TargetBuild(playerId, textType, textData);
    }
    
    /// <summary>
    /// The call goes through the canvas command, so any client can trigger a build that is
    /// broadcast to all clients.
    /// </summary>
    public static void CmdPresetBuild(TextType textType, DisplayTextData textData)
    {
        DisplayTextCanvas.CmdPresetBuild(textType, textData);
    }
}
