/// <summary>
/// Damage callback that passes the Item involved alongside the AttackEvent.
/// </summary>
public interface IItemDamageTaker
{
    void OnTakeDamageByItem(AttackEvent attackEvent, Item item);

}
