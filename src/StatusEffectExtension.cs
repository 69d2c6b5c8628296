/// <summary>
/// Bit-flag helpers for StatusEffect: HasStatus tests for shared bits, while AddStatus sets and
/// RemoveStatus clears bits in place through a ref receiver.
/// </summary>
public static class StatusEffectExtension
{
    public static bool HasStatus(this StatusEffect statusEffect, StatusEffect status)
    {
        // True if any bit overlaps, not all; a combined A|B query matches a value holding only A.
        return (statusEffect & status) != 0;
    }

    public static void AddStatus(this ref StatusEffect statusEffect, StatusEffect status)
    {
        statusEffect = statusEffect | status;
    }

    public static void RemoveStatus(this ref StatusEffect statusEffect, StatusEffect status)
    {
        statusEffect = statusEffect & ~status;
    }
}
