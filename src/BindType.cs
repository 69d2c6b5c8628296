/// <summary>
/// Binding modes numbered zero to three. Zero is the default value.
/// </summary>
public enum BindType
{
    Zero,
    EveryDirection,
    OnlyX,
    OnlyY
}
