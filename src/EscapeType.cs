/// <summary>
/// Two escape modes. Nomal is ordinal zero and the default value.
/// </summary>
public enum EscapeType
{
    Nomal,
    FarFormHolder
}
