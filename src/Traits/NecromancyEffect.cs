/// <summary>
/// The effect drawn on an entity raised by NecromancySpawner; released early when the entity dies.
/// </summary>
public class NecromancyEffect : Effect
{
    public void Release() => StopAndRelease();
}
