/// <summary>
/// Audio channel kinds. BGM is ordinal zero, so an unset AudioType field reads as BGM.
/// </summary>
public enum AudioType
{
    BGM,
    SFX,
    UISFX,
    Ambient
}
