/// <summary>
/// Reach of an entity's hit layers: how far from a point its body layer can be touched, for range
/// searches such as a vine hand picking a player up (the same reach as its catch).
/// </summary>
public static class HaveDamageLayer
{
    public const float BodyLayer = 0.45f;
}
