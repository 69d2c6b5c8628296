/// <summary>
/// Lets any type accept healing through one method taking a HealEvent.
/// </summary>
public interface IHealTaker
{ 
    void OnTakeHeal(HealEvent healEvent);
}
