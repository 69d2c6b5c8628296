/*
 * When eaten, heals nearby players by a percentage of their max health and sends effects to
 * clients. Distance is measured from the eater's foot position against AreaApplyRadius. Players at
 * full health or dead are skipped.
 */
using System.Linq;

using Data;

using CyvaVan.Data;
using CyvaVan.Util;

using MemoryPack;

using Mirror;

using R3;

using Sound;

using UnityEngine;

public class HealSpellBookItem : OnEatItemEvent, IWithData<BuffHandle>
{
	static readonly LazyAddressable<GameObject> HealAroundEffect = new("HealAroundEffect");

	private BuffHandle _data;

	public BuffHandle Data
	{
		// Buff data is looked up by item id on first read and cached; assigning null makes the
		// next read search again.
		get => _data ?? (_data = Database.Search<BuffHandle>(Item.id));
		set => _data = value;
	}

	protected override void OnEatEvent(ItemEventArgs itemEventArgs)
	{
		var player = Item.Holder.CurrentEntity as Player;
		RpcHealAroundEffect(player.PlayerFootTransform.position);

		var nearbyPlayerEntities = MonoSingleton<EntityManager>.Instance
			.GetEntitiesByType(EntityType.Player, true)
			.Where(entity => Vector3.Distance(player.PlayerFootTransform.position, entity.transform.position) <= Data.AreaApplyRadius);

		foreach (var entity in nearbyPlayerEntities)
		{
			if (entity is not Player nearbyPlayer)
			{
				continue;
			}

			if (nearbyPlayer == null)
			{
				continue;
			}

			if (nearbyPlayer.Health >= nearbyPlayer.Stat.MaxHealth.Value)
			{
				continue;
			}
			
			if (nearbyPlayer.IsDead)
			{
				continue;
			}

			// AreaHealAmount is a percent of max health: 20 on a 150 max health player heals 30.
			var healAmount = nearbyPlayer.Stat.MaxHealth.Value * Data.AreaHealAmount / 100f;
			nearbyPlayer.TakeHeal(new HealEvent
			{
				HealAmount = healAmount,
				Healer = player,
			});

			RpcHealEffect(nearbyPlayer);
		}
	}

	/// <summary>
	/// Runs on every client to show the area effect at the eater's feet.
	/// </summary>
	[ClientRpc]
	void RpcHealAroundEffect(Vector3 position)
	{
		NetworkSingleton<EffectManager>.Instance
			.CreateEffect(HealAroundEffect.Value, position, Quaternion.identity);
	}

	/// <summary>
	/// Runs on every client and attaches the effect to the healed player's feet.
	/// </summary>
	[ClientRpc]
	void RpcHealEffect(Player target)
	{
		NetworkSingleton<EffectManager>.Instance
			.CreateEffect(PreloadedAssets.HealEffect, target.PlayerFootTransform.position, Quaternion.identity, followTarget: target.PlayerFootTransform.gameObject);
	}
}
