/// <summary>
/// None is ordinal two, not zero, so a default CursorType is Default. The one cursor type of
/// CursorManager and CursorExtension (whose Aim is Aiming).
/// </summary>
public enum CursorType
{
    Default,
    Aiming,
    None,
    Pointer,
    Sword,
    Attack,
    Checkpoint
}
