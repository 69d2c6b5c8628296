using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Fills a localized description: {0}, {1}, ... become the parameters, drawn in the highlight
/// colour, and {key} becomes the replacement given for that key.
/// </summary>
public static class StringFormatterUtility
{
    public static string FormatString(this string template, string[] parameters, Color highlight,
        Dictionary<string, string> replacements = null)
    {
        if (string.IsNullOrEmpty(template)) return string.Empty;

        var builder = new StringBuilder(template);
        if (replacements != null)
        {
            foreach (var pair in replacements)
            {
                builder.Replace("{" + pair.Key + "}", pair.Value);
            }
        }

        string hex = ToHex(highlight);
        for (int i = 0; i < parameters.Length; i++)
        {
            builder.Replace("{" + i + "}", $"<color=#{hex}>{parameters[i]}</color>");
        }
        return builder.ToString();
    }

    private static string ToHex(Color color)
    {
        return $"{ToByte(color.r):X2}{ToByte(color.g):X2}{ToByte(color.b):X2}";
    }

    private static int ToByte(float value) => Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);
}
