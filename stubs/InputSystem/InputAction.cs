// Stand-in for the Input System's actions: bindings resolve to the device controls, and enabled actions fire started/performed/canceled from their state each input update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }
    public enum InputActionType { Value, Button, PassThrough }

    public struct InputBinding : IEquatable<InputBinding>
    {
        public string name { get; set; }
        public string id { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;

        public bool Equals(InputBinding other) => effectivePath == other.effectivePath && groups == other.groups && action == other.action && name == other.name;
        public override bool Equals(object obj) => obj is InputBinding b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(effectivePath, groups, action, name);
        public override string ToString() => $"{action}:{effectivePath}";
    }

    public sealed class InputAction
    {
        public struct CallbackContext
        {
            internal InputAction m_Action;
            internal InputActionPhase m_Phase;
            public InputAction action => m_Action;
            public InputActionPhase phase => m_Phase;
            public bool started => m_Phase == InputActionPhase.Started;
            public bool performed => m_Phase == InputActionPhase.Performed;
            public bool canceled => m_Phase == InputActionPhase.Canceled;
            public TValue ReadValue<TValue>() where TValue : struct => m_Action == null ? default : m_Action.ReadValue<TValue>();
        }

        internal readonly List<InputBinding> m_Bindings = new();
        internal InputActionMap m_Map;
        internal object m_Value;
        float m_Magnitude;
        bool m_HeldAtEnable;
        int m_PressedUpdate = -1, m_ReleasedUpdate = -1;

        internal InputAction(string name, InputActionType type)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }
        public InputActionType type { get; }
        public InputActionMap actionMap => m_Map;
        public bool enabled { get; private set; }
        InputActionPhase phase = InputActionPhase.Disabled;
        public InputControl activeControl { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => new(m_Bindings);
        public ReadOnlyArray<InputControl> controls => new(m_Bindings.Where(b => !b.isComposite && !string.IsNullOrEmpty(b.effectivePath))
            .SelectMany(b => InputSystem.FindControls(b.effectivePath)).Distinct().ToList());

        public event Action<CallbackContext> started, performed, canceled;

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            phase = InputActionPhase.Waiting;
            // Like the engine, only a Value action reacts to a control already actuated when it is enabled; a button waits for its next press.
            if (type != InputActionType.Value)
            {
                Read(out var value, out m_Magnitude, out _);
                m_Value = m_Magnitude > 0 ? value : null;
                m_HeldAtEnable = m_Magnitude >= ButtonControl.pressPoint;
            }
            InputSystem.s_EnabledActions.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            if (phase is InputActionPhase.Started or InputActionPhase.Performed) Fire(canceled, InputActionPhase.Canceled);
            enabled = false;
            m_Value = null; m_Magnitude = 0; activeControl = null;
            phase = InputActionPhase.Disabled;
            InputSystem.s_EnabledActions.Remove(this);
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            // A type that does not match the stored value is converted or gives default here; the
            // Input System throws InvalidOperationException when TValue differs from the control's
            // value type.
            switch (m_Value)
            {
                case TValue v: return v;
                case float f when typeof(TValue) == typeof(Vector2): return (TValue)(object)new Vector2(f, 0);
                case Vector2 v2 when typeof(TValue) == typeof(float): return (TValue)(object)v2.magnitude;
                case float f when typeof(TValue) == typeof(bool): return (TValue)(object)(f >= ButtonControl.pressPoint);
                default: return default;
            }
        }

        public bool IsPressed() => enabled && m_Magnitude >= ButtonControl.pressPoint;
        public bool WasPressedThisFrame() => m_PressedUpdate == InputSystem.s_UpdateCount;
        public bool WasReleasedThisFrame() => m_ReleasedUpdate == InputSystem.s_UpdateCount;

        void Fire(Action<CallbackContext> callbacks, InputActionPhase p)
        {
            phase = p;
            if (callbacks == null) return;
            var ctx = new CallbackContext { m_Action = this, m_Phase = p };
            foreach (Action<CallbackContext> cb in callbacks.GetInvocationList())
            {
                try { cb(ctx); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // The value of each binding (a composite from its parts); the most actuated one drives the action.
        void Read(out object value, out float magnitude, out InputControl control)
        {
            value = null; magnitude = 0; control = null;
            for (int i = 0; i < m_Bindings.Count; i++)
            {
                var b = m_Bindings[i];
                if (b.isPartOfComposite) continue;
                object v; float m; InputControl c = null;
                if (b.isComposite)
                {
                    // Part values are used as analog magnitudes, so a part at 0.3 gives 0.3; the
                    // Input System's default 2D vector mode counts each part as pressed or not by
                    // the press point, then normalizes.
                    var parts = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                    float best = 0;
                    for (int j = i + 1; j < m_Bindings.Count && m_Bindings[j].isPartOfComposite; j++)
                        foreach (var pc in InputSystem.FindControls(m_Bindings[j].effectivePath))
                        {
                            var pv = pc.magnitude;
                            parts[m_Bindings[j].name] = Mathf.Max(parts.GetValueOrDefault(m_Bindings[j].name), pv);
                            if (pv > best) { best = pv; c = pc; }
                        }
                    float P(string n) => parts.GetValueOrDefault(n);
                    // Any composite whose path does not start with 1DAxis is read here as a 2D
                    // vector from up, down, left and right parts; the Input System evaluates its
                    // other composites, such as button with modifier, by their own rules.
                    if (b.path.StartsWith("1DAxis", StringComparison.OrdinalIgnoreCase)) { var f = P("positive") - P("negative"); v = f; m = Mathf.Abs(f); }
                    else { var vec = new Vector2(P("right") - P("left"), P("up") - P("down")); if (vec.sqrMagnitude > 1) vec = vec.normalized; v = vec; m = vec.magnitude; }
                }
                else
                {
                    v = null; m = 0;
                    foreach (var pc in InputSystem.FindControls(b.effectivePath))
                        if (v == null || pc.magnitude > m) { v = pc.ReadValueAsObject(); m = pc.magnitude; c = pc; }
                    if (v == null) continue;
                }
                if (value == null || m > magnitude) { value = v; magnitude = m; control = c; }
            }
        }

        internal void Evaluate()
        {
            Read(out var value, out var magnitude, out var control);
            bool wasPressed = m_Magnitude >= ButtonControl.pressPoint, pressed = magnitude >= ButtonControl.pressPoint;
            if (pressed && !wasPressed) m_PressedUpdate = InputSystem.s_UpdateCount;
            if (!pressed && wasPressed) m_ReleasedUpdate = InputSystem.s_UpdateCount;
            if (magnitude <= 0) value = null;
            bool changed = !Equals(value, m_Value);
            m_Value = value;
            m_Magnitude = magnitude;
            if (magnitude > 0) activeControl = control;

            switch (type)
            {
                case InputActionType.Button:
                    if (m_HeldAtEnable) m_HeldAtEnable = pressed;
                    else if (pressed && phase == InputActionPhase.Waiting) { Fire(started, InputActionPhase.Started); Fire(performed, InputActionPhase.Performed); }
                    else if (!pressed && phase == InputActionPhase.Performed) { Fire(canceled, InputActionPhase.Canceled); phase = InputActionPhase.Waiting; }
                    break;
                case InputActionType.Value:
                    if (magnitude > 0)
                    {
                        if (phase == InputActionPhase.Waiting) { Fire(started, InputActionPhase.Started); Fire(performed, InputActionPhase.Performed); }
                        else if (changed) Fire(performed, InputActionPhase.Performed);
                    }
                    else if (phase is InputActionPhase.Started or InputActionPhase.Performed) { Fire(canceled, InputActionPhase.Canceled); phase = InputActionPhase.Waiting; }
                    break;
                default:
                    if (changed) { Fire(performed, InputActionPhase.Performed); phase = InputActionPhase.Waiting; }
                    break;
            }
        }

        public override string ToString() => m_Map != null ? $"{m_Map.name}/{name}" : name;
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> m_Actions = new();
        public InputActionMap(string name = null) { this.name = name; }
        public string name { get; }
        public ReadOnlyArray<InputAction> actions => new(m_Actions);
        public bool enabled => m_Actions.Any(a => a.enabled);

        internal InputAction AddAction(string name, InputActionType type)
        {
            var a = new InputAction(name, type) { m_Map = this };
            m_Actions.Add(a);
            return a;
        }
        /// <summary>
        /// Only action names are matched here; the Input System's FindAction also accepts an action
        /// id and a "map/action" path.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            m_Actions.FirstOrDefault(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase))
            ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'") : null);
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);
        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions) a.Disable(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> m_Maps = new();
        public ReadOnlyArray<InputActionMap> actionMaps => new(m_Maps);

        /// <summary>
        /// Only map names are matched here, while the Input System also finds a map by its id.
        /// </summary>
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) =>
            m_Maps.FirstOrDefault(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase))
            ?? (throwIfNotFound ? throw new ArgumentException($"No action map '{nameOrId}' in asset '{name}'") : null);


        public void Enable() { foreach (var m in m_Maps) m.Enable(); }
        public void Disable() { foreach (var m in m_Maps) m.Disable(); }

        // Reads the asset's JSON form: {"name", "maps": [{"name", "actions": [{"name", "type"}], "bindings": [{"name", "id", "path", "groups", "action", "isComposite", "isPartOfComposite"}]}]}.
        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            using var doc = JsonDocument.Parse(json);
            string Str(JsonElement e, string key) => e.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            bool Bool(JsonElement e, string key) => e.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.True;
            asset.name = Str(doc.RootElement, "name") ?? "";
            foreach (var m in doc.RootElement.GetProperty("maps").EnumerateArray())
            {
                var map = new InputActionMap(Str(m, "name"));
                asset.m_Maps.Add(map);
                if (m.TryGetProperty("actions", out var actions))
                    foreach (var a in actions.EnumerateArray())
                        map.AddAction(Str(a, "name"), Enum.TryParse<InputActionType>(Str(a, "type"), out var t) ? t : InputActionType.Value);
                // Binding interactions and processors in the JSON are not read, so none are
                // applied; the Input System applies both to the action's value.
                if (m.TryGetProperty("bindings", out var bindings))
                    foreach (var b in bindings.EnumerateArray())
                        map.FindAction(Str(b, "action"))?.m_Bindings.Add(new InputBinding
                        {
                            name = Str(b, "name") ?? "", id = Str(b, "id") ?? Guid.NewGuid().ToString(), path = Str(b, "path") ?? "", groups = Str(b, "groups") ?? "",
                            action = Str(b, "action"),
                            isComposite = Bool(b, "isComposite"), isPartOfComposite = Bool(b, "isPartOfComposite")
                        });
            }
            return asset;
        }
    }
}
