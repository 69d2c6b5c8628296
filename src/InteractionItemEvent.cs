/*
 * Turns a pickup into an interaction. The item's network authority moves to the client connection
 * of the holder that picked it up, then the subclass's OnInteract runs with that holder.
 */
using UnityEngine;

public abstract class InteractionItemEvent : ItemEventBehaviour
{
	public SoundEnum interactionSound;

	protected override void OnPickup(object sender, ItemEventArgs e)
	{
		var item = (Item)sender;
		var holder = e.ItemHolder;

		if (holder == null)
		{
			return;
		}

		if (item == null)
		{
			return;
		}

		// Any existing owner is removed first, so authority can be given to the new holder's
		// client.
		if (netIdentity.connectionToClient != null)
		{
			netIdentity.RemoveClientAuthority();
		}

		netIdentity.AssignClientAuthority(holder.netIdentity.connectionToClient);
		OnInteract(holder);
	}

	protected abstract void OnInteract(ItemHolder itemHolder);
}
