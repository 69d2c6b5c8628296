/// <summary>
/// Marker attribute, allowed only on classes, that carries no data or behavior.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Class)]
public class CanWorkInGhostModeAttribute : System.Attribute
{
    public CanWorkInGhostModeAttribute()
    {
    }
}
