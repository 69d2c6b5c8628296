/*
 * Day and night values. Without explicit numbers, Day is 0 and Night is 1.
 */
using System;

[Flags]
public enum DayCycleType
{
    Day,
    Night
}
