// Stand-in for the Input System's InputActionRebindingExtensions: binding overrides, their JSON, and interactive rebinding from the next pressed control.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            var b = action.m_Bindings[bindingIndex];
            b.overridePath = path;
            action.m_Bindings[bindingIndex] = b;
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex) => action.ApplyBindingOverride(bindingIndex, null);

        public static string SaveBindingOverridesAsJson(this InputAction action) => JsonSerializer.Serialize(new
        {
            bindings = action.m_Bindings.Where(b => b.overridePath != null)
                .Select(b => new { action = action.ToString(), b.id, path = b.overridePath, interactions = "", processors = "" }).ToArray()
        });

        public static void LoadBindingOverridesFromJson(this InputAction action, string json, bool removeExisting = true)
        {
            if (removeExisting)
                for (int i = 0; i < action.m_Bindings.Count; i++) action.RemoveBindingOverride(i);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("bindings", out var list)) return;
            foreach (var o in list.EnumerateArray())
            {
                var id = o.TryGetProperty("id", out var p) ? p.GetString() : null;
                var index = action.m_Bindings.FindIndex(b => b.id == id);
                if (index >= 0) action.ApplyBindingOverride(index, o.TryGetProperty("path", out var path) ? path.GetString() : null);
            }
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) =>
            new RebindingOperation { action = action, m_Index = bindingIndex };

        // Waits for the next button pressed on any device: a canceling one cancels, any other not excluded becomes the binding's override.
        public sealed class RebindingOperation : IDisposable
        {
            readonly List<string> m_Cancel = new(), m_Exclude = new();
            internal int m_Index;
            float m_Magnitude;
            Action<RebindingOperation> m_OnComplete, m_OnCancel;

            bool m_Started, m_Completed;
            internal InputAction action;
            public InputControl selectedControl { get; private set; }
            public bool canceled { get; private set; }

            public RebindingOperation WithCancelingThrough(string binding) { m_Cancel.Add(binding); return this; }
            public RebindingOperation WithControlsExcluding(string path) { m_Exclude.Add(path); return this; }
            public RebindingOperation WithTargetBinding(int bindingIndex) { m_Index = bindingIndex; return this; }
            public RebindingOperation WithBindingGroup(string group) => this;
            public RebindingOperation WithMagnitudeHavingToBeGreaterThan(float magnitude) { m_Magnitude = magnitude; return this; }
            public RebindingOperation WithoutIgnoringNoisyControls() => this;
            public RebindingOperation WithMatchingEventsBeingSuppressed(bool value = true) => this;
            public RebindingOperation OnMatchWaitForAnother(float seconds) => this;
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { m_OnComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { m_OnCancel = callback; return this; }

            public RebindingOperation Start()
            {
                if (m_Started) return this;
                m_Started = true;
                InputSystem.s_OnUpdate += OnUpdate;
                return this;
            }

            public void Cancel()
            {
                if (!m_Started || m_Completed || canceled) return;
                canceled = true;
                InputSystem.s_OnUpdate -= OnUpdate;
                m_OnCancel?.Invoke(this);
            }

            public void Dispose() => InputSystem.s_OnUpdate -= OnUpdate;

            void OnUpdate()
            {
                foreach (var device in InputSystem.devices)
                    foreach (var c in device.allControls)
                    {
                        if (c is not ButtonControl b || c is AnyKeyControl || !b.wasPressedThisFrame) continue;
                        if (m_Cancel.Any(p => InputControlPath.Matches(p, c))) { Cancel(); return; }
                        if (m_Exclude.Any(p => InputControlPath.Matches(p, c)) || b.magnitude <= m_Magnitude) continue;
                        selectedControl = c;
                        if (m_Index >= 0) action.ApplyBindingOverride(m_Index, c.path);
                        m_Completed = true;
                        InputSystem.s_OnUpdate -= OnUpdate;
                        m_OnComplete?.Invoke(this);
                        return;
                    }
            }
        }
    }
}
