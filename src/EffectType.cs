/// <summary>
/// Effect kinds. Count is last, at ordinal four, equal to the number of kinds before it.
/// </summary>
public enum EffectType
{
    Enemy,
    Player,
    Ore,
    Grass,
    Count,
}
