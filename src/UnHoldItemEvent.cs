using Items;

/// <summary>
/// Base for items that act when released. It forwards the unhold event to a single abstract UnHold
/// hook after the base handling.
/// </summary>
public abstract class UnHoldItemEvent : ItemEventBehaviour
{
    protected override void OnUnHold(object sender, ItemEventArgs e)
    {
        base.OnUnHold(sender, e);
        
        UnHold();
    }

    protected abstract void UnHold();
    
    public override bool Weaved() => true;
}
