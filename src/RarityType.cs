/// <summary>
/// Four rarity tiers numbered zero to three. Normal is the default value.
/// </summary>
public enum RarityType
{
    Normal,
    Rare,
    Epic,
    Legendary
}
