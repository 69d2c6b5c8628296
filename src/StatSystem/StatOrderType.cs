/// <summary>
/// When a modifier runs in a stat's chain: lower first, each feeding the next. Names that callers
/// use for the same stage share its value: base changes, then flat additions, then percentage
/// sums, then multipliers, then late layers (effects, bosses) and the final fixes.
/// </summary>
public enum StatOrderType
{
    First = 0,
    Base = 10,
    BaseValuePostAdd = 11,
    BonusBase = 12,
    Flat = 20,
    Add = 20,
    Plus = 20,
    Additive = 20,
    AdditiveModifier = 21,
    AdditiveRate = 22,
    Sum = 23,
    AfterAdditive = 24,
    PercentAdd = 30,
    PercentAdditive = 30,
    Percentage = 31,
    Default = 40,
    FirstMultiplicative = 41,
    BaseMultiplicative = 42,
    Multiply = 43,
    Multiplicative = 43,
    Mult = 43,
    ValueOperation = 44,
    SecondLayer = 50,
    Global = 60,
    RateFinal = 70,
    Burden = 80,
    AdditionalPost = 90,
    Late = 100,
    Last = 110,
    VeryLate = 120,
    End = 130,
}

/// <summary>
/// Within one StatOrderType, additions run before multiplications, and a fixed value comes last.
/// </summary>
public enum StatCalculateOrderType
{
    Additive,
    Multiplicative,
    Fix,
}
