/*
 * Gas item that spawns a pooled gas attack at its position, on landing or when Gas is called, and
 * breaks itself 0.8 seconds later. Each pool spawn grants one second in which landing does nothing
 * and clears the stored attacker. While a player holds it, each hit of that player's arc attack
 * damages the item and drops it. That subscription is removed on unhold.
 */
using System;
using System.Threading;

using Cysharp.Threading.Tasks;

using Cysharp.Threading.Tasks;

using Data.Items;

using CyvaVan.Data;

using UnityEngine;

public class GroundGasItem : GroundedItemEvent, IWithData<Explosive>, IPoolable, IPoolSpawn, IPoolDespawn
{
	public Explosive Data { get; set; }

	LivingEntity _currentEntity;

	[SerializeField] float _fartTime = 3;

	[SerializeField] StandAloneGas _fartAttack;

	[SerializeField] StandAloneGas _toxicFartAttack;

	BreakHandle _breakHandle;

	/// <summary>
	/// Blocks GroundedEvent for the given seconds; the token comes from OnSpawned, so a despawn or
	/// a respawn cancels the wait.
	/// </summary>
	async UniTask InvincibleTime(float time, CancellationTokenSource cancellationTokenSource)
	{
		_isInvincible = true;

		await UniTask.Delay(TimeSpan.FromSeconds(time), DelayType.DeltaTime, PlayerLoopTiming.Update,
			cancellationTokenSource.Token);
		_isInvincible = false;
	}

	protected override void Awake()
	{
		_breakHandle = GetComponent<BreakHandle>();

		_currentEntity = GetComponent<LivingEntity>();

		base.Awake();
	}

	bool _isInvincible = false;

	public override void GroundedEvent()
	{
		if (_isInvincible)
		{
			return;
		}
		
		GasTask().Forget();
	}

	private Player _player;

	CancellationTokenSource _cancellationTokenSource;

	/// <summary>
	/// Gas is the attack-triggered path: it records a living attacker as fallback credit, then runs
	/// the landing sequence without checking invincibility.
	/// </summary>
	public void Gas(AttackEvent attackEvent)
	{
		if (attackEvent.attacker)
		{
			if (attackEvent.attacker is LivingEntity livingAttacker)
			{
				_attacker = livingAttacker;
			}
		}

		GasTask().Forget();
	}

	private Entity _attacker;

	async UniTask GasTask()
	{
		Item.IsInteractable = false;
		// Credit goes to the current holder first, then the previous holder, then the attacker
		// recorded by Gas, then the item itself.
		var attacker = Item.PrevHolder == null ? _attacker : Item.PrevHolder.CurrentEntity;
		if (attacker == null)
		{
			attacker = _currentEntity;
		}

		var fart = _fartAttack;

		// A player attacker with the toxic poison trait gets the toxic gas variant.
		if (attacker is Player player)
		{
			if (player.TraitHolder.IsToxicPoison)
			{
				fart = _toxicFartAttack;
			}
		}

		var field = PoolManager.Get(fart, transform.position, Quaternion.identity);

		if (Item.Holder != null)
		{
			attacker = Item.Holder.CurrentEntity;
		}

		// Damage and radius come from the Explosive data, and the gas lasts _fartTime seconds, 3
		// by default.
		field.Initialize(_currentEntity.AttackTargets, attacker, Data.Damage, 1, Data.Radius, _fartTime, true);

		await UniTask.Delay(TimeSpan.FromSeconds(0.8f), DelayType.DeltaTime, PlayerLoopTiming.Update,
			this.GetCancellationTokenOnDestroy());

		_breakHandle.OnBreak(new AttackEvent());
	}

	public void OnSpawned()
	{
		Item.IsInteractable = true;

		_cancellationTokenSource?.Cancel();
		// The token source is linked to the destroy token, so destroying the object also ends the
		// invincibility wait.
		_cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

		_attacker = null;

		//무적시간 부여
		InvincibleTime(1f, _cancellationTokenSource).Forget();
	}

	public void OnDespawned()
	{
		_cancellationTokenSource?.Cancel();
		Item.IsInteractable = true;
	}

	protected override void OnHold(object sender, ItemEventArgs e)
	{
		base.OnHold(sender, e);

		if (Item.Holder == null)
		{
			return;
		}

		if (Item.Holder.CurrentEntity is not Player player)
		{
			return;
		}

		_player = player;

		if (player == null)
		{
			return;
		}

		player.Attack.ArcAttack.OnAttackHit += DamageSelf;
	}

	/// <summary>
	/// Each arc attack hit while holding deals 1 damage to the item, ignoring its invincibility,
	/// then forces a drop.
	/// </summary>
	void DamageSelf(Attacks.HitInfo hitInfo)
	{
		_currentEntity.TakeDamage(new AttackEvent()
		{
			damage = 1,
			attacker = _player,
			damageType = DamageType.Melee | DamageType.IgnoreInvincible,
		});
		
		Item.Drop();
	}

	protected override void OnUnHold(object sender, ItemEventArgs e)
	{
		base.OnUnHold(sender, e);

		if (_player == null)
		{
			return;
		}

		// The handler is removed from the player stored in OnHold, so hits after release no longer
		// damage the item.
		_player.Attack.ArcAttack.OnAttackHit -= DamageSelf;
	}
}
