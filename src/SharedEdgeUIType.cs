/// <summary>
/// Shared edge UI kinds. Empty is zero and so is the default value.
/// </summary>
public enum SharedEdgeUIType
{
    Empty,
    UseNameUI,
    KingIsSelecting,
}
