/// <summary>
/// Describes one heal: healer, amount, heal type and three flags, all true by default. Target
/// starts null, and TakeHeal sets it and BeforeHealth and may change HealAmount. The parameterless
/// constructor matches the other constructor's defaults, with a null healer and a zero amount.
/// IsDamageText and IsCalculatedOnStatics cannot change after construction.
/// </summary>
public class HealEvent
{
    public Entity Healer;
    public Entity Target;

    public HealEventTypes HealTypes;
    public float HealAmount;
    public readonly bool IsDamageText;
    public readonly bool IsCalculatedOnStatics;
    public float BeforeHealth;
    public bool IsProcessable;

    public HealEvent()
    {
        Healer = null;
        Target = null;
        HealTypes = HealEventTypes.DefaultHeal;
        HealAmount = 0;
        IsDamageText = true;
        IsCalculatedOnStatics = true;
        IsProcessable = true;
    }

    public HealEvent(Entity healer, float healAmount,
        HealEventTypes healTypes = HealEventTypes.DefaultHeal, bool isDamageText = true,
        bool isCalculatedOnStatics = true, bool isProcessable = true)
    {
        Healer = healer;
        Target = null;
        HealTypes = healTypes;
        HealAmount = healAmount;
        IsDamageText = isDamageText;
        IsCalculatedOnStatics = isCalculatedOnStatics;
        IsProcessable = isProcessable;
    }
}
