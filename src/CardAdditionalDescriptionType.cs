/*
 * Card description flags with one bit each, so several combine with bitwise OR.
 */
using System;

[Flags]
public enum CardAdditionalDescriptionType
{
    None = 0,
    CoolTime = 1 << 0,
    Burned = 1 << 1,
    Poison = 1 << 2,
    Faint = 1 << 3,
    MoveSpeed = 1 << 4,
    AttackDamage = 1 << 5,
    AttackSpeed = 1 << 6,
    MaxHealth = 1 << 7,
    CriticalPercent = 1 << 8,
    CriticalDamage = 1 << 9,
    LifeSteal = 1 << 10,

    /// <summary>
    /// All sets every bit, not just the eleven named ones.
    /// </summary>
    All = ~0
}
