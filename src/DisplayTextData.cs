/*
 * Serializable settings for one displayed text: position, content, font size, a numeric value, a
 * base color and four corner colors.
 */
using UnityEngine;

[System.Serializable]
public struct DisplayTextData
{
    public Vector3 position;
    public bool isLocalPosition;
    public string text;
    public string effectLocation;
    public Color color;
    public int fontSize;
    public float textValue;
    public Color topLeftColor;
    public Color topRightColor;
    public Color bottomLeftColor;
    public Color bottomRightColor;
}
