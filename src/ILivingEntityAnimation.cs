/// <summary>
/// Extends IAnimation's Reset with hit and death hooks. The death hook receives the AttackEvent.
/// </summary>
public interface ILivingEntityAnimation : IAnimation
{
    void OnHit();

    void OnDead(AttackEvent attackEvent);
}
