/// <summary>
/// Explosion kinds. None, ordinal zero, is the default, followed by Devil and Angel.
/// </summary>
public enum ExplosionType
{
    None,
    Devil,
    Angel,
}
