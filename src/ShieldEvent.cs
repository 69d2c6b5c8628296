/// <summary>
/// Value type describing a shield grant. The giver and amount are set at construction and the type
/// defaults to Item. Target and PreviousShieldAmount start null and zero but stay writable.
/// </summary>
public struct ShieldEvent
{
    public readonly ShieldEventTypes ShieldTypes;
    public readonly float ShieldAmount;

    public Entity ShieldGiver;
    public Entity Target;
    public float PreviousShieldAmount;

    public ShieldEvent(Entity shieldGiver, float shieldAmount,
        ShieldEventTypes shieldEventTypes = ShieldEventTypes.Item) : this()
    {
        PreviousShieldAmount = 0.0f;
        Target = null;
        ShieldGiver = shieldGiver;
        ShieldTypes = shieldEventTypes;
        ShieldAmount = shieldAmount;
    }
}
