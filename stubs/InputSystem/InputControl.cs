// Stand-in for the Input System's controls: each holds a state that SetValue sets (for start/ and tests), sampled once per input update.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly IReadOnlyList<TValue> m_List;
        public ReadOnlyArray(IReadOnlyList<TValue> list) { m_List = list; }
        public int Count => m_List?.Count ?? 0;
        public TValue this[int index] => m_List[index];
        public int IndexOf(Predicate<TValue> predicate)
        {
            for (int i = 0; i < Count; i++) if (predicate(m_List[i])) return i;
            return -1;
        }
        public IEnumerator<TValue> GetEnumerator() { for (int i = 0; i < Count; i++) yield return m_List[i]; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal readonly List<InputControl> m_Children = new();
        internal string[] m_Usages = Array.Empty<string>();
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public InputControl parent { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;
        public abstract float magnitude { get; }
        public abstract object ReadValueAsObject();

        // A child control by its path below this one, e.g. Keyboard.current["w"]: the way start/ and tests reach a control to set its state.
        public InputControl this[string path] => InputControlPath.TryFindChild(this, path) ?? throw new KeyNotFoundException(path);

        // Adds a child control (and its children) under this one.
        internal T Add<T>(string childName, params string[] usages) where T : InputControl, new()
        {
            var c = new T { name = childName, displayName = childName, parent = this, m_Usages = usages };
            m_Children.Add(c);
            c.Setup();
            return c;
        }
        internal virtual void Setup() { }
        internal virtual void Sample() { }
        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        float m_Value;
        public void SetValue(float value) => m_Value = value;
        public override float ReadValue() => m_Value;
        public override float magnitude => Mathf.Abs(ReadValue());
    }

    public class ButtonControl : AxisControl
    {
        public const float pressPoint = 0.5f;
        bool m_WasPressed;
        int m_PressedUpdate = -1;
        public bool isPressed => ReadValue() >= pressPoint;
        public bool wasPressedThisFrame => m_PressedUpdate == InputSystem.s_UpdateCount;

        internal override void Sample()
        {
            var now = isPressed;
            if (now && !m_WasPressed) m_PressedUpdate = InputSystem.s_UpdateCount;
            m_WasPressed = now;
        }
    }

    public class KeyControl : ButtonControl { }

    // Pressed while any other key of its keyboard is.
    public class AnyKeyControl : ButtonControl
    {
        public override float ReadValue()
        {
            foreach (var c in parent.m_Children)
                if (c != this && c is ButtonControl b && b.isPressed) return 1;
            return 0;
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; private set; }
        public AxisControl y { get; private set; }
        internal override void Setup() { x = Add<AxisControl>("x"); y = Add<AxisControl>("y"); }
        public virtual void SetValue(Vector2 value) { x.SetValue(value.x); y.SetValue(value.y); }
        public override Vector2 ReadValue() => new(x.ReadValue(), y.ReadValue());
        public override float magnitude => ReadValue().magnitude;
    }

    public class StickControl : Vector2Control { }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }
        internal override void Setup()
        {
            base.Setup();
            up = Add<ButtonControl>("up"); down = Add<ButtonControl>("down"); left = Add<ButtonControl>("left"); right = Add<ButtonControl>("right");
        }
        public override void SetValue(Vector2 value)
        {
            base.SetValue(value);
            up.SetValue(value.y > 0 ? 1 : 0); down.SetValue(value.y < 0 ? 1 : 0);
            right.SetValue(value.x > 0 ? 1 : 0); left.SetValue(value.x < 0 ? 1 : 0);
        }
        public override Vector2 ReadValue() => new(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
    }
}
