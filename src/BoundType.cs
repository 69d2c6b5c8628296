/// <summary>
/// Bound sides. None is zero, so a default BoundType names no side.
/// </summary>
public enum BoundType
{
    None,
    Top,
    Bottom,
    Left,
    Right
}
