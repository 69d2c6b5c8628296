/*
 * Player state flags with one bit each, so states such as Move and Attack can be set together.
 */
using System;

[Flags]
public enum PlayerState
{
    None = 0,
    Move = 1 << 0,
    Attack = 1 << 1,
    Reload = 1 << 2,
    Smash = 1 << 3,
    Dance = 1 << 4,
    Roll = 1 << 5,
    Eat = 1 << 6,

    Charge = 1 << 7,

    Holding = 1 << 8,
    HoldingWeapon = 1 << 9,
    HoldingItem = 1 << 10,

    Throw = 1 << 11,
    /// <summary>
    /// Holded takes bit thirteen. No member here uses bit twelve.
    /// </summary>
    Holded = 1 << 13,

    AI = 1 << 14,
    Kick = 1 << 15,
    SuperKnockBack = 1 << 16,
    Stun = 1 << 17,
    Production = 1 << 18,
    Ending = 1 << 19,
    ProtectTheKing = 1 << 20,
    Shocked = 1 << 21,
    Frozen = 1 << 22,
    Eaten = 1 << 23,
    SnakeChained = 1 << 24 // 뱀덜미 상태

}
