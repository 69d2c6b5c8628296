/*
 * Monster state flags with one bit each, so states combine, such as Chase with IsGround.
 */
using System;

[Flags]
public enum MonsterState
{
    /// <summary>
    /// None is zero, meaning no state bits are set.
    /// </summary>
    None                    = 0,
    Idle                    = 1 << 0,
    Chase                   = 1 << 1,
    Runaway                 = 1 << 2,
    Attack                  = 1 << 3,
    Dead                    = 1 << 4,
    Freeze                  = 1 << 5,
    IsIn                    = 1 << 6,
    IsGround                = 1 << 7,
    StopMoveDuringAttack    = 1 << 8,
    Groggy                  = 1 << 9,
    Held                    = 1 << 10
}
