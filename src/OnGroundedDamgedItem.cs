/*
 * On landing, the server deals 1 damage to the item's own LivingEntity with no damage type. The
 * damage is credited to the previous holder's entity, or to no one if there is no previous holder.
 */
using Mirror;

using UnityEngine;

[RequireComponent(typeof(LivingEntity))]
public class OnGroundedDamgedItem : GroundedItemEvent
{
	LivingEntity _itemLivingEntity;

	protected override void Awake()
	{
		_itemLivingEntity = GetComponent<LivingEntity>();

		base.Awake();
	}

	public override void GroundedEvent()
	{
		// Clients return here, so only the server applies the damage, once.
		if (!NetworkServer.active)
		{
			return;
		}

		_itemLivingEntity.TakeDamage(new AttackEvent()
		{
			damage = 1,
			attacker = Item.PrevHolder?.CurrentEntity,
			damageType = DamageType.None,
		});
	}
}
