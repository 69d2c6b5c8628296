/// <summary>
/// Subclass of DeadProductionDirector that adds no members, keeping the base behaviour unchanged.
/// </summary>
public class WallDeadProductionDirector : DeadProductionDirector
{
}
