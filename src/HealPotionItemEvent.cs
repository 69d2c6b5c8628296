/*
 * When a player holder eats the item, heals that player by the buff's ApplyHealAmount and shows a
 * heal effect that follows the holder.
 */
using Data;

using CyvaVan.Data;

using UnityEngine;

public class HealPotionItemEvent : ItemEventBehaviour
{
	[SerializeField] GameObject healEffectPrefab;

	protected override void OnEat(object sender, ItemEventArgs e)
	{
		base.OnEat(sender, e);

		var item = sender as Item;

		// Holder가 null인 경우 처리
		if (item.Holder == null)
		{
			return;
		}

		var player = item.Holder.GetComponent<Player>();

		if (player == null)
		{
			return;
		}

		// The buff record is looked up by the item data's id, so each potion needs a matching
		// BuffHandle entry.
		var effectData = Database.Search<BuffHandle>(item.Data.Id);

		player.TakeHeal(new HealEvent(player, effectData.ApplyHealAmount));

		CreateHealEffect(item,player.transform.position);
	}

	/// <summary>
	/// The effect follows the holder's object, so it stays on the player as they move.
	/// </summary>
	private void CreateHealEffect(Item item, Vector3 position)
	{
		NetworkSingleton<EffectManager>.Instance.CreateEffect(
			healEffectPrefab,
			position,
			Quaternion.identity,
			Color.white,
			followTarget: item.Holder.gameObject
		);
	}
}
