/// <summary>
/// Item spawn sources Drop and Trait, numbered zero and one. Drop is the default.
/// </summary>
public enum ItemSpawnType
{
    Drop,
    Trait
}
