/*
 * Builds lookup tables that turn "{key:ActionName}" placeholders into sprite tags for the controls
 * bound to each action, and substitutes them into text. CacheControls walks every action of the
 * Controls asset and normalizes each binding path through GetNormalizedPath, which caches both
 * normalized paths and resolved controls. It then stores a keyboard/mouse string, a gamepad string
 * and a combined string per action. FormatText picks the gamepad or keyboard table from the input
 * type and falls back to the combined table. Each rebuild raises OnCacheUpdated and then refreshes
 * language text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Text;
using Cysharp.Threading.Tasks;
using R3;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.XInput;

public static class InputManager
{
    /// <summary>
    /// Keyed by "{key:ActionName}", holding the distinct bindings that have a non-empty path.
    /// </summary>
    private static readonly Dictionary<string, InputBinding[]> KeyStringMap = new();
    /// <summary>
    /// Combined string for every device family; entries are overwritten on each rebuild but never
    /// cleared.
    /// </summary>
    private static readonly Dictionary<string, string> KeyStringCacheMap = new();
    /// <summary>
    /// Keyed by the raw or override path string and never cleared, so a later rebuild reuses the
    /// first normalization of a given path.
    /// </summary>
    private static readonly Dictionary<string, string> NormalizedPathCache = new();
    /// <summary>
    /// A null FindControl result is stored too, so the lookup for that path is not repeated.
    /// </summary>
    private static readonly Dictionary<string, InputControl> ControlCache = new();
    /// <summary>
    /// Both per-device tables are cleared at the start of each CacheControls, so an action that
    /// loses its bindings disappears from them.
    /// </summary>
    private static readonly Dictionary<string, string> GamepadKeyCache = new();
    private static readonly Dictionary<string, string> KeyboardKeyCache = new();
    public static ReactiveProperty<InputType> InputType { get; } = new(global::InputType.KeyboardAndMouse);
    public static ReactiveCommand OnCacheUpdated { get; } = new();

    static InputManager()
    {
        // R3 ReactiveProperty emits its current value on subscribe, so the first report is made
        // here with KeyboardAndMouse.
        InputType.Subscribe(OnInputTypeChanged);
    }

    private static void OnInputTypeChanged(InputType inputType)
    {
        StatisticCollector.Collect(
            "inputDeviceChanged",
            new
            {
                inputType = inputType.ToString(),
                devices = InputSystem.devices.Select(x => x.displayName).ToArray()
            }
        );
    }

    /// <summary>
    /// Runs before the first scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static async void Initialize()
    {
        Controls.Instance.Enable();

        // Until CacheControls runs after this delay, the tables are empty and FormatText leaves
        // placeholders in the text unchanged.
        await UniTask.Delay(1000);

        if (Application.platform == RuntimePlatform.LinuxPlayer)
        {
            Input.multiTouchEnabled = false;
        }

        CacheControls();
    }

    public static void CacheControls()
    {
        GamepadKeyCache.Clear();
        KeyboardKeyCache.Clear();

        var asset = Controls.Instance.asset;

        foreach (var map in asset.actionMaps)
        {
            foreach (var action in map.actions)
            {
                // The set drops duplicate bindings before they are turned into sprite tags.
                var bindings = new HashSet<InputBinding>();

                foreach (var control in action.bindings.Where(control => !string.IsNullOrEmpty(control.path)))
                {
                    bindings.Add(control);
                }

                // Actions with no path-bearing binding get no entry in any table, so FormatText
                // keeps their placeholder literally.
                if (bindings.Count <= 0)
                {
                    continue;
                }

                var uniqueBindings = bindings.ToArray();
                var actionKey = ZString.Concat("{key:", action.name, "}");

                KeyStringMap[actionKey] = uniqueBindings;

                // Lazy sequence enumerated once per section below; the path cache keeps the
                // repeats cheap.
                var formatedKeys = uniqueBindings.Select(GetNormalizedPath);

                /* 키보드 섹션 */
                {
                    // Example: paths "/Keyboard/e" and "/Mouse/leftButton" become "<sprite
                    // name=/Keyboard/e> <sprite name=/Mouse/leftButton>".
                    var keyboardKeys = formatedKeys.Where(p => p.Contains("/Keyboard") || p.Contains("/Mouse")).ToArray();

                    if (keyboardKeys.Length > 0)
                    {
                        var keyboardPaths = string.Join(" ", keyboardKeys.Distinct().Select(x => ZString.Format("<sprite name={0}>", x)));
                        KeyboardKeyCache[actionKey] = keyboardPaths;
                    }
                }

                /* 게임패드 섹션 */
                {
                    var gamepadKeys = formatedKeys.Where(p => p.Contains("/XInputController") || p.Contains("/DualShockGamepadHID") || p.Contains("/Gamepad")).ToArray();

                    if (gamepadKeys.Length > 0)
                    {
                        var gamepadPaths = string.Join(" ", gamepadKeys.Distinct().Select(x => ZString.Format("<sprite name={0}>", x)));
                        GamepadKeyCache[actionKey] = gamepadPaths;
                    }
                }

                /* 통합 캐싱 섹션 */
                {
                    var allKeys = formatedKeys.ToArray();

                    if (allKeys.Length == 0)
                    {
                        allKeys = new[] { "/None" };
                    }

                    var unifiedPaths = string.Join(" ", allKeys.Distinct().Select(x => ZString.Format("<sprite name={0}>", x)));
                    KeyStringCacheMap[actionKey] = unifiedPaths;
                }
            }
        }

        // Subscribers are notified before language text is refreshed.
        OnCacheUpdated.Execute(Unit.Default);

        LanguageManager.ForceUpdate();
    }

    /// <summary>
    /// True only if the last CacheControls found a binding of that device family for the action.
    /// </summary>
    public static bool HasBinding(InputAction action, InputType inputType)
    {
        var controlCache = inputType == global::InputType.Gamepad ? GamepadKeyCache : KeyboardKeyCache;

        return controlCache.ContainsKey(ZString.Concat("{key:", action.name, "}"));
    }

    public static string FormatText(string text)
    {
        return FormatText(text, InputType.CurrentValue);
    }

    public static string FormatText(string text, InputType inputType)
    {
        var isGamepad = inputType == global::InputType.Gamepad;

        // The device-specific placeholder is rewritten to an ordinary action key first, so the
        // loop below resolves it.
        if (text.Contains("{deviceKey:Pickup}"))
        {
            var replacedKey = isGamepad ? "{key:PickAndDrop}" : "{key:Pickup}";

            text = text.Replace("{deviceKey:Pickup}", replacedKey);
        }

        // The three dance placeholders are merged only when they appear contiguously and in this
        // order.
        if (text.Contains("{key:Dance1}{key:Dance2}{key:Dance3}") && isGamepad)
        {
            text = text.Replace("{key:Dance1}{key:Dance2}{key:Dance3}", "{key:GamePadDance}");
        }

        if (text.IndexOf("{key:", StringComparison.Ordinal) == -1)
        {
            return text;
        }

        var inputTypeCacheMap = isGamepad ? GamepadKeyCache : KeyboardKeyCache;
        var sb = ZString.CreateStringBuilder();

        try
        {
            var remainingSpan = text.AsSpan();

            // Example: "Press {key:Jump}!" appends "Press ", looks up "{key:Jump}" in the device
            // table, then the combined table, else copies it as is, and finally appends "!".
            while (remainingSpan.Length > 0)
            {
                var startIdx = remainingSpan.IndexOf("{key:".AsSpan());

                if (startIdx == -1)
                {
                    sb.Append(remainingSpan);

                    break;
                }

                sb.Append(remainingSpan[..startIdx]);
                remainingSpan = remainingSpan[startIdx..];

                // First closing brace after the placeholder start; without one, the rest of the
                // text is copied verbatim.
                var endIdx = remainingSpan.IndexOf('}');

                if (endIdx == -1)
                {
                    sb.Append(remainingSpan);
                    
                    break;
                }

                var keySpan = remainingSpan[..(endIdx + 1)];
                var key = keySpan.ToString();

                if (inputTypeCacheMap.TryGetValue(key, out var value))
                {
                    sb.Append(value);
                }
                else if (KeyStringCacheMap.TryGetValue(key, out var defaultValue))
                {
                    sb.Append(defaultValue);
                }
                else
                {
                    sb.Append(keySpan);
                }

                remainingSpan = remainingSpan[(endIdx + 1)..];
            }

            return sb.ToString();
        }
        finally
        {
            // Returns the builder's pooled buffer; runs after ToString has produced the result.
            sb.Dispose();
        }
    }

    public static string GetNormalizedPath(InputBinding inputBinding)
    {
        // An override path wins, so rebinding shows the new control.
        var path = inputBinding.overridePath ?? inputBinding.path;

        if (string.IsNullOrEmpty(path))
        {
            return path;
        }

        if (NormalizedPathCache.TryGetValue(path, out var cachedPath))
        {
            return cachedPath;
        }

        var normalizedPath = CalculateNormalizedPath(inputBinding, path);

        NormalizedPathCache[path] = normalizedPath;

        return normalizedPath;
    }

    private static string CalculateNormalizedPath(InputBinding inputBinding, string rawPath)
    {
        if (!ControlCache.TryGetValue(rawPath, out var control))
        {
            // FindControl searches the connected devices and gives null when none matches.
            control = InputSystem.FindControl(rawPath);
            ControlCache[rawPath] = control;
        }

        var resolvedPath = control?.path ?? rawPath;

        // The search starts at index 1 to skip the leading slash: "/Keyboard/space" gives 9 and
        // device layout "Keyboard".
        var firstSlashIdx = resolvedPath.IndexOf('/', 1);
        if (firstSlashIdx < 0)
        {
            return resolvedPath;
        }

        var deviceLayout = resolvedPath.Substring(1, firstSlashIdx - 1);

        // DualShockGamepad is tested before the generic Gamepad case, which also matches it; every
        // other gamepad is reported as XInputController.
        switch (control?.device)
        {
        case Keyboard:
            return resolvedPath.Replace(deviceLayout, "Keyboard");
        case Mouse:
            return resolvedPath.Replace(deviceLayout, "Mouse");
        case DualShockGamepad:
            return resolvedPath.Replace(deviceLayout, "DualShockGamepadHID");
        case XInputController or Gamepad:
            return resolvedPath.Replace(deviceLayout, "XInputController");
        // Reached when no device was resolved; here firstSlashIdx comes from the raw path.
        default:
        {
            if (rawPath.IndexOf('/', 1) < 0)
            {
                return rawPath;
            }

            var oldLayout = rawPath[..firstSlashIdx];

            // Example: "<Gamepad>/{Submit}" gives layout "<Gamepad>" and usage "Submit", which is
            // looked up on the XInputController layout.
            var controlName = rawPath[(firstSlashIdx + 2)..^1];
            var fallback = GetPathByUsage("XInputController", controlName);

            if (fallback != null)
            {
                return fallback;
            }

            var legacyPath = inputBinding.path;

            // Layout placeholders are mapped to the same device names used above.
            var newLayout = oldLayout switch
            {
                "<Keyboard>" => "/Keyboard",
                "<Mouse>" => "/Mouse",
                "<Gamepad>" => "/XInputController",
                _ => oldLayout
            };

            return legacyPath.Replace(oldLayout, newLayout);
        }
        }
    }

    /// <summary>
    /// Returns "/layoutName/controlName" for the first control whose usages include the given usage
    /// exactly, else null; the nullable cast makes FirstOrDefault yield null instead of a default
    /// struct.
    /// </summary>
    private static string GetPathByUsage(string layoutName, string usage)
    {
        var layout = InputSystem.LoadLayout(layoutName);
        var item = layout.controls.Where(item => item.usages.Any(x => x == usage)).Select(x => (InputControlLayout.ControlItem?)x).FirstOrDefault();

        if (item.HasValue)
        {
            return $"/{layoutName}/{item.Value.name}";
        }

        return null;
    }
}
