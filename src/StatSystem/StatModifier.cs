using System;

/// <summary>
/// One change to a stat, tagged with the object that applied it (used to remove it again).
/// Setting Value tells the stats holding it to recompute.
/// </summary>
public abstract class StatModifier
{
    public object Source { get; }
    public StatOrderType OrderType { get; }
    public abstract StatCalculateOrderType CalculateOrderType { get; }

    public event Action OnValueChanged;

    private float _value;

    public float Value
    {
        get => _value;
        set
        {
            _value = value;
            OnValueChanged?.Invoke();
        }
    }

    protected StatModifier(object source, float value, StatOrderType orderType)
    {
        Source = source;
        _value = value;
        OrderType = orderType;
    }

    public abstract float CalculateStat(float value);
}

/// <summary>Adds Value: 10 with +5 gives 15.</summary>
public class StatModifierAdditive : StatModifier
{
    public StatModifierAdditive(object source, float value, StatOrderType orderType = StatOrderType.Default)
        : base(source, value, orderType) { }

    public override StatCalculateOrderType CalculateOrderType => StatCalculateOrderType.Additive;
    public override float CalculateStat(float value) => value + Value;
}

/// <summary>Multiplies by Value: 10 with x1.5 gives 15, x0 gives 0.</summary>
public class StatModifierMultiplicative : StatModifier
{
    public StatModifierMultiplicative(object source, float value, StatOrderType orderType = StatOrderType.Default)
        : base(source, value, orderType) { }

    public override StatCalculateOrderType CalculateOrderType => StatCalculateOrderType.Multiplicative;
    public override float CalculateStat(float value) => value * Value;
}

/// <summary>Replaces the running value with Value.</summary>
public class StatModifierFix : StatModifier
{
    public StatModifierFix(object source, float value, StatOrderType orderType = StatOrderType.Default)
        : base(source, value, orderType) { }

    public override StatCalculateOrderType CalculateOrderType => StatCalculateOrderType.Fix;
    public override float CalculateStat(float value) => Value;
}
