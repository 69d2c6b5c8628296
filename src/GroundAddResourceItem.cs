/*
 * On landing, the item goes to the first activated ore collector whose detector contains its
 * position. This happens only if the item is not pending removal, is grounded and has a trait.
 */
using System;

using R3;

using ZLinq;


using UnityEngine;

public class GroundAddResourceItem : ItemEventBehaviour
{
	public static Action<Item, Entity> OnGroundAddResourceItem;

	protected override void OnGrounded(object sender, ItemEventArgs e)
	{
		base.OnGrounded(sender, e);

		if (Item.IsWillRemove)
		{
			return;
		}

		if (!Item.IsGrounded)
		{
			return;
		}

		if (!Item.IsHaveTrait)
		{
			return;
		}

		foreach (var itemCollector in ItemDetector.ItemCollector.ActivatedItemCollectors)
		{
			if (itemCollector is not ItemDetector.OreCollector oreCollector)
			{
				continue;
			}

			if (!oreCollector.Detector.CheckItemPosition(Item.transform.position))
			{
				continue;
			}

			oreCollector.CollectItem(Item);

			// The loop stops here, so only one collector takes the item.
			break;
		}
	}
}
