/// <summary>
/// Calculation modes Add, Multiply and Fix, numbered zero to two. Add is the default value.
/// </summary>
public enum CalculateTypeEnum
{
    Add,
    Multiply,
    Fix
}
