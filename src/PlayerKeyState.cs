/*
 * Key state flags with one bit each, mostly in opposite pairs such as Hold and UnHold.
 */
using System;
using UnityEngine.Serialization;

[Flags]
[Serializable]
public enum PlayerKeyState
{
    Hold = 1 << 0,
    UnHold = 1 << 1,

    Charging = 1 << 2,
    NotCharging = 1 << 3,

    ItemHovered = 1 << 4,
    ItemNotHovered = 1 << 5,

    ItemEatAble = 1 << 6,

    IsNotFreeze = 1 << 7,

    Eat = 1 << 8,
    NotEat = 1 << 9
}
