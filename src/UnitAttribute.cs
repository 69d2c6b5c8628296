/*
 * Attribute holding a statistic's unit label, empty unless one is given; GetUnit reads it.
 */
using System;

public class UnitAttribute : Attribute
{
    public UnitAttribute(string unit = "")
    {
        Unit = unit;
    }

    public string Unit { get; }
}
