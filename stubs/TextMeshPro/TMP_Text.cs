// Stand-in for TextMeshPro (TMPro): text components hold and format their text; fonts, gradients, input field and dropdown hold their values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_ColorGradient : ScriptableObject { }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color color) { topLeft = topRight = bottomLeft = bottomRight = color; }
    }

    public class TMP_TextInfo
    {
        public int characterCount;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// Any text in angle brackets is dropped, though TMP keeps unknown tags as visible text.
        /// </summary>
        static readonly Regex Tags = new("<[^<>]*>");

        [SerializeField] protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public VertexGradient colorGradient { get; set; } = new VertexGradient(Color.white);
        public TMP_ColorGradient colorGradientPreset { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        // The shown characters: the text less its rich-text tags.
        string Parsed => Tags.Replace(m_text, "");

        public TMP_TextInfo textInfo => new TMP_TextInfo { characterCount = Parsed.Length };

        // Plain measure: half an em per character of the longest line.
        public float preferredWidth { get { var w = 0; foreach (var l in Parsed.Split('\n')) w = Math.Max(w, l.Length); return w * fontSize * 0.5f; } }

        public void SetText(string sourceText) => text = sourceText;

        // TMP's own format: {n} takes argument n, {n:d} shows it with d decimals.
        public void SetText(string sourceText, float arg0, float arg1 = 0, float arg2 = 0)
        {
            var args = new[] { arg0, arg1, arg2 };
            text = Regex.Replace(sourceText ?? "", @"\{(\d)(?::(\d+))?\}", m =>
            {
                var v = args[Math.Min(2, m.Groups[1].Value[0] - '0')];
                return m.Groups[2].Success ? v.ToString("F" + m.Groups[2].Value, CultureInfo.InvariantCulture) : v.ToString(CultureInfo.InvariantCulture);
            });
        }
    }

    /// <summary>
    /// No mesh is built or drawn, unlike TMP's components.
    /// </summary>
    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }

    /// <summary>
    /// Holds text only: no event fires when it changes, unlike TMP's onValueChanged.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        public string text { get; set; } = "";
    }

    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }

        int m_Value;
        public List<OptionData> options { get; set; } = new();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        // Kept within the options; a change fires onValueChanged.
        public int value
        {
            get => m_Value;
            set
            {
                value = value < 0 ? 0 : value > options.Count - 1 ? options.Count - 1 : value;
                if (m_Value == value) return;
                m_Value = value;
                onValueChanged.Invoke(m_Value);
            }
        }
    }
}
