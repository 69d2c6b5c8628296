/*
 * Attributes that tag spawn-zone classes: one gives a short name and description, and the other,
 * which can be repeated, describes an extra parameter with a ColorChange flag that defaults to
 * true.
 */
using System;

[AttributeUsage(AttributeTargets.Class)]
public class SpawnNameAttribute : Attribute
{
    public readonly string SpawnName;
    public readonly string Description;

    public SpawnNameAttribute(string spawnName, string description = "")
    {
        SpawnName = spawnName;
        Description = description;
    }
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class SpawnParameterAttribute : Attribute
{
    public readonly string Description;
    public readonly bool ColorChange;

    public SpawnParameterAttribute(string description,bool colorChange = true)
    {
        Description = description;
        ColorChange = colorChange;
    }
}
