/// <summary>
/// Runs base pickup handling, then the subclass's OnPickUpEvent hook, on every pickup.
/// </summary>
public abstract class PickUpItemEvent : ItemEventBehaviour
{
    protected abstract void OnPickUpEvent();
    protected override void OnPickup(object sender, ItemEventArgs e)
    {
        base.OnPickup(sender, e);
        OnPickUpEvent();
    }
}
