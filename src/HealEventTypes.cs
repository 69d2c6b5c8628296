using System;

/// <summary>
/// Bit zero is unused and there is no None member, so zero matches no heal type.
/// </summary>
[Flags]
public enum HealEventTypes
{
    DefaultHeal = 1 << 1,     // 기본 적인 Heal
    Trait = 1 << 2,     //감소 특성 부분 때문에 초만해주며 막아야함
    LevelUp = 1 << 3,
    Shared = 1 << 4,
}
