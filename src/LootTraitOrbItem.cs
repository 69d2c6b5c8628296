/*
 * Trait orb that falls with reduced gravity while its throw effect plays. Awake records the item's
 * configured gravity factor. Each pool spawn restores that factor and re-enables the effect.
 * Pickup or landing stops the effect and sets gravity to 1. Each change is applied locally and
 * sent to clients by RPC.
 */
using Data;

using Mirror;

using UnityEngine;

[RequireComponent(typeof(ItemThrowEffectBehaviour))]
public class LootTraitOrbItem : ItemEventBehaviour, IPoolSpawn
{
	/// <summary>
	/// The default 0.3 is replaced in Awake by the item's own gravity factor.
	/// </summary>
	private float _initGravityFactor = 0.3f;

	public float InitGravityFactor => _initGravityFactor;

	[SerializeField] ItemThrowEffectBehaviour _throwEffectBehaviour;

	protected override void Awake()
	{
		base.Awake();
		_throwEffectBehaviour = GetComponent<ItemThrowEffectBehaviour>();
		_initGravityFactor = Item.GravityFactor;
	}

	protected override void OnPickup(object sender, ItemEventArgs e)
	{
		base.OnPickup(sender, e);
		_throwEffectBehaviour.StopEmmision();
		
		Item.SetGravityFactor(1f);
		RpcSetGravityFactor(1f);
	}

	[ClientRpc]
	public void RpcSetGravityFactor(float factor)
	{
		// A host already set the factor locally, so it skips the RPC copy.
		if (NetworkServer.active)
		{
			return;
		}

		Item.SetGravityFactor(factor);
	}

	protected override void OnGrounded(object sender, ItemEventArgs e)
	{
		base.OnGrounded(sender, e);
		
		_throwEffectBehaviour.StopEmmision();
		
		Item.SetGravityFactor(1f);
		RpcSetGravityFactor(1f);
	}

	public void OnSpawned()
	{
		_throwEffectBehaviour.SetEnabled();
		
		Item.SetGravityFactor(_initGravityFactor);
		RpcSetGravityFactor(_initGravityFactor);
	}
}
