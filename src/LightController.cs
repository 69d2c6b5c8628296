/*
 * Wraps the Light2D on the same object with setters for intensity and color, either instant or as
 * DOTween tweens returned to the caller so it can chain or kill them.
 */
using DG.Tweening;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class LightController : MonoBehaviour
{
    private Light2D _light2D;

    private void Awake()
    {
        // Cached once in Awake, so every method needs a Light2D on this object and must not run
        // before Awake.
        _light2D = GetComponent<Light2D>();
    }

    public void SetIntensity(float intensity)
    {
        _light2D.intensity = intensity;
    }
    
    public TweenerCore<float, float, FloatOptions> SetIntensity(float intensity, float duration)
    {
        return _light2D.DOIntensity(intensity, duration);
    }
    
    public void SetColor(Color color)
    {
        _light2D.color = color;
    }
    
    /// <summary>
    /// Parses a hex string: "#FF8000" gives bytes 255, 128, 0 with alpha 255, and the eight-digit
    /// form supplies its own alpha. A missing '#', empty input or a length other than 6 or 8 digits
    /// only logs a warning and leaves the color unchanged; non-hex digits make byte.Parse throw.
    /// </summary>
    public void SetColor(string color)
    {
        if (string.IsNullOrEmpty(color) || !color.StartsWith("#"))
        {
            Debug.LogWarning($"[LightController] Invalid color format: {color}. Expected format: #RRGGBB or #RRGGBBAA");
            return;
        }
        
        string hex = color.Substring(1);
        if (hex.Length == 6)
        {
            _light2D.color = new Color32(
                byte.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
                byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                255
            );
        }
        else if (hex.Length == 8)
        {
            _light2D.color = new Color32(
                byte.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber),
                byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber),
                byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber),
                byte.Parse(hex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber)
            );
        }
        else
        {
            Debug.LogWarning($"[LightController] Invalid color length: {color}. Expected 7 (#RRGGBB) or 9 (#RRGGBBAA) characters");
        }
    }

    public TweenerCore<Color, Color, ColorOptions> SetColor(Color color, float duration)
    {
        return _light2D.DOColor(color, duration);
    }

    public Color GetColor()
    {
        return _light2D.color;
    }
}
