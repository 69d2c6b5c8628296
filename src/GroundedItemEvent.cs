/// <summary>
/// Base class for items that react to landing: each grounded notification runs the subclass's
/// GroundedEvent after the base handling.
/// </summary>
public abstract class GroundedItemEvent : ItemEventBehaviour
{
	public abstract void GroundedEvent();

	protected override void OnGrounded(object sender, ItemEventArgs e)
	{
		base.OnGrounded(sender, e);

		GroundedEvent();
	}
}
