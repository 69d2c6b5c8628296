/// <summary>
/// The project's collision layers as constant masks (1 << layer number), for const expressions.
/// </summary>
public static class CollisionLayerInfo
{
    public static class LayerMasks
    {
        public const int Projectile = 1 << 8;
        public const int PlayerMask = 1 << 9;
    }
}
