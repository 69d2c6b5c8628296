/// <summary>
/// Forwards eat events to OnEatEvent after base handling, but only while the item is held.
/// </summary>
public abstract class OnEatItemEvent :  ItemEventBehaviour
{
    protected abstract void OnEatEvent(ItemEventArgs itemEventArgs);
    protected override void OnEat(object sender, ItemEventArgs e)
    {
        base.OnEat(sender, e);
        if (!e.Item.IsHeld)
            return;
        OnEatEvent(e);
    }
    
}
