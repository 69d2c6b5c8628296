using System;

/// <summary>
/// Names the prefab group (asset label) a pooled network component is loaded from.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class PrefabLabelAttribute : Attribute
{
    public PrefabLabelAttribute(string label)
    {
        Label = label;
    }

    public string Label { get; }
}
