/// <summary>
/// Three adaptation levels. The default value, ordinal zero, is Level1, not Normal.
/// </summary>
public enum AdaptationLevel
{
    Level1,
    Level2,
    Normal
}
