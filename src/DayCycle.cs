/*
 * Serializable settings for one phase of the day cycle: its type, duration, intensity curve and
 * color gradient, with the color replaceable through SetColor.
 */
using UnityEngine;

[System.Serializable]
public struct DayCycle
{
    public DayCycle(DayCycleType dayCycleType) : this()
    {
        // The constructor stores the enum value's text in the hidden name field.
        name = dayCycleType.ToString();
        DayCycleType = dayCycleType;
    }

    [field: HideInInspector][SerializeField]
    private string name;

    [field: SerializeField] public DayCycleType DayCycleType { get; init; }
    [field: SerializeField] public float Duration { get; set; }
    [field: SerializeField] public AnimationCurve Intensity { get; private set; }
    [field: SerializeField] public Gradient Color { get; private set; }

    public void SetColor(Gradient gradient)
    {
        Color = gradient;
    }
}
