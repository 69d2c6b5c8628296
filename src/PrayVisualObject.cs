/// <summary>
/// Player visual that adds nothing beyond VisualObject's parent Player lookup.
/// </summary>
public class PrayVisualObject : VisualObject
{
    public override bool Weaved() => true;
}
