namespace Traits
{
    /// <summary>
    /// Carries no behaviour of its own.
    /// </summary>
    public class BlueFlame : Trait //아무 효과가 없음
    {
    }
}
