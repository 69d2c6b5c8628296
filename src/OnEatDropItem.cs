using UnityEngine;

public class OnEatDropItem : ItemEventBehaviour
{

	//먹은 후 드랍
	protected override void OnEat(object sender, ItemEventArgs e)
	{
		// Skips dropping when other on-eat events are registered, leaving the item to them.
		if (_eventCount["OnEatEvent"] > 0)
		{
			return;
		}
		
		var item = (Item)sender;
		var holder = e.ItemHolder;

		// Item 이 null인 경우 처리
		if (item == null)
		{
			Debug.LogError("Item is null");
			return;
		}

		// Uneaten items without other on-eat events are dropped by the holder.
		item.Drop();
	}
}
