/*
 * When the item lands while not held, a gas field is taken from the pool at its position and set
 * up from the item's buff data, and the item stops accepting interaction and pushes. After the
 * buff's ApplyTime, the item breaks through its BreakHandle. ReleaseField returns the field to the
 * pool, and OnDespawned restores interaction and pushing.
 */
using System;

using Cysharp.Threading.Tasks;

using Cysharp.Threading.Tasks;

using Data;

using CyvaVan.Data;

using R3;

using UnityEngine;

public class FieldItem : ItemEventBehaviour, IWithData<BuffHandle>, IPoolDespawn
{
	public BuffHandle Data { get; set; }

	[SerializeField] StandAloneGas _field;

	Entity _entity;
	BreakHandle _breakHandle;

	/// <summary>
	/// The field taken from the pool, kept so ReleaseField can return it; ReleaseField does nothing
	/// if no field was created.
	/// </summary>
	GameObject _fieldInstance;

	protected override void Awake()
	{
		base.Awake();

		_entity = GetComponent<Entity>();
		_breakHandle = GetComponent<BreakHandle>();
	}

	public void ReleaseField()
	{
		if (_fieldInstance == null)
		{
			return;
		}

		PoolManager.Release(_fieldInstance);
	}
	protected override void OnGrounded(object sender, ItemEventArgs e)
	{
		base.OnGrounded(sender, e);

		if (e.Item.IsHeld == true)
		{
			return;
		}

		CreateField(e.Item.transform);
	}

	private void CreateField(Transform target)
	{
		Item.IsInteractable = false;
		Item.IgnorePush = true;
		var field = PoolManager.Get(_field, target.position, Quaternion.identity);

		_fieldInstance = field.gameObject;

		// Credit goes to the current holder first, then the previous holder, then the item's own
		// entity.
		var attacker = Item.PrevHolder == null ? _entity : Item.PrevHolder.CurrentEntity;

		if (Item.Holder != null)
		{
			attacker = Item.Holder.CurrentEntity;
		}

		// The field's last timing argument is ApplyTime, the same delay FieldTask waits before
		// breaking the item.
		field.Initialize(_entity.AttackTargets, attacker, Data.AreaApplyTime, Data.AreaHealAmount,
			Data.AreaApplyRadius, Data.ApplyTime, false);

		if (target != null)
		{
			field.SetTarget(target, Vector2.zero);
		}

		FieldTask().Forget();
	}

	private async UniTask FieldTask()
	{
		await UniTask.Delay(TimeSpan.FromSeconds(Data.ApplyTime), DelayType.DeltaTime, PlayerLoopTiming.Update,
			this.GetCancellationTokenOnDestroy());

		// If the item was disabled or pooled during the wait, it is not broken.
		if (!Item.gameObject.activeInHierarchy)
		{
			return;
		}

		_breakHandle.OnBreak(new AttackEvent());
	}

	public void OnDespawned()
	{
		Item.IsInteractable = true;
		Item.IgnorePush = false;
	}
}
