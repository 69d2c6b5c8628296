/// <summary>
/// None is ordinal two, not zero, so a default CursorType is Default.
/// </summary>
public enum CursorType
{
    Default,
    Aiming,
    None
}
