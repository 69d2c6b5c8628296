/*
 * Movement flags with one bit each. All sets every bit and None sets none.
 */
using System;

[Flags]
public enum MoveType
{
    None = 0,
    Custom = 1 << 0,
    Idle = 1 << 1,
    Patrol = 1 << 2,
    Run = 1 << 3,
    Chase = 1 << 4,
    Nexus = 1 << 5,
    All = ~0
}
