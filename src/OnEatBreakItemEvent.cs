/*
 * Breaks the item when it is eaten, sending a 1-damage melee attack credited to the holder's
 * current entity to its BreakHandle.
 */
using UnityEngine;

public class OnEatBreakItemEvent : OnEatItemEvent
{
	BreakHandle _breakHandle;

	protected override void Awake()
	{
		base.Awake();

		_breakHandle = GetComponent<BreakHandle>();
	}

	protected override void OnEatEvent(ItemEventArgs itemEventArgs)
	{
		_breakHandle.OnBreak(new AttackEvent()
		{
			attacker = Item.Holder.CurrentEntity,
			damageType = DamageType.Melee,
			damage = 1,
		});
	}
}
