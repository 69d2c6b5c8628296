using System;
using Items;

/// <summary>
/// A sheet cell's stat change: a value and how it applies. The default (Add 0) changes nothing.
/// </summary>
[Serializable]
public struct StatCalculate
{
    public ValueModifyType Type;
    public float Value;

    public StatCalculate(ValueModifyType type, float value)
    {
        Type = type;
        Value = value;
    }

    public float Apply(float value) => Type switch
    {
        ValueModifyType.Multiply => value * Value,
        ValueModifyType.Fix => Value,
        _ => value + Value,
    };

    public StatModifier GetModifier(object source) => Type switch
    {
        ValueModifyType.Multiply => new StatModifierMultiplicative(source, Value),
        ValueModifyType.Fix => new StatModifierFix(source, Value),
        _ => new StatModifierAdditive(source, Value),
    };
}
