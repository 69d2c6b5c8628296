/// <summary>
/// Two calculator orderings. Default is ordinal zero and so is also the default value.
/// </summary>
public enum CalculatorOrderType
{
    Default,
    Direct
}
