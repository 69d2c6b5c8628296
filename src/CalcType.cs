/// <summary>
/// Four arithmetic operations numbered zero to three. A default CalcType is Add.
/// </summary>
public enum CalcType
{
    Add,
    Subtract,
    Multiply,
    Divide
}
