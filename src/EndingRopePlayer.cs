/*
 * Drives one rope player's sideways speed from networked input and plays its death. Input set on
 * the host is stored and sent to clients by RPC. Input from a client goes through a Command, and
 * the server then stores and broadcasts it. FixedUpdate turns the input into a speed that callers
 * read through Velocity, while its pose on the rope is set from outside through
 * SetTransformOnRope. OnHit plays the death locally and, on the server, repeats it on clients.
 */
using System.Runtime.CompilerServices;
using DG.Tweening;
using Garlalin;
using Mirror;
using ObservableCollections;
using R3;
using UnityEngine;

public class EndingRopePlayer : NetworkBehaviour
{
	public float ForceMultiplier = 70f;
	public float PositionOnRope;
	[SerializeField] private float maxMoveSpeed = 5f;
	[SerializeField] private float acceleration = 50f;
	[SerializeField] private float deceleration = 50f;
	[SerializeField] private GameObject _bodyGameObject;
	[SerializeField] private ParticleSystem _deathEffect;
	[SerializeField] private GameObject _meUI;
	private float _velocity;
	
	/// <summary>
	/// Besides syncing, ClientDead sets this directly on every machine that runs it.
	/// </summary>
	[SyncVar] private bool _isDead = false;

	private Vector2 _moveInput = Vector2.zero;

	public void SetTransformOnRope(Vector2 position, Quaternion rotation)
	{
		// The Vector2 converts with z set to 0.
		transform.position = position;
		transform.rotation = rotation;
	}

	public float Velocity => _velocity;
	public bool IsDead => _isDead;
	/// <summary>
	/// While true, OnHit does nothing.
	/// </summary>
	public bool IsInvincible;

	public void OnHit()
	{
		if (_isDead || IsInvincible)
		{
			return;
		}
		// 直接客户端显示死亡
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Ending_PlayerDead,
            Position = transform.position,
            Volume = 7f,
            MinDistance = 3000f,
            MaxDistance = 3000f
        });
        ClientDead();
		if (NetworkServer.active)
		{
			RpcOnHit();
		}
	}
	
	[ClientRpc] private void RpcOnHit()
	{
		// The host already ran ClientDead inside OnHit.
		if (NetworkServer.active) return;
		ClientDead();
	}

	private void ClientDead()
	{
		_isDead = true;
		_velocity = 0;
		_moveInput = Vector2.zero;
		_bodyGameObject.SetActive(false);
		_deathEffect.Play();
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Ending_Explode,
            Position = transform.position,
            Volume = 7f,
            MinDistance = 3000f,
            MaxDistance = 3000f
        });
	}

	public void SetMoveInput(Vector2 direction)
	{
		if (_isDead)
		{
			return;
		}

		// Unchanged input is dropped before any network call.
		if (_moveInput == direction)
		{
			return;
		}
		
		if (NetworkServer.active)
		{
			_moveInput = direction;
			RpcSetMoveInput(direction);
		}
		else
		{
			CmdSetMoveInput(direction);
		}
	}

	[ClientRpc] public void RpcSetMoveInput(Vector2 direction)
	{
		if (NetworkServer.active) return;
		_moveInput = direction;
	}

	/// <summary>
	/// Without authority required, any client may send input for this object.
	/// </summary>
	[Command(requiresAuthority = false)] public void CmdSetMoveInput(Vector2 direction)
	{
		_moveInput = direction;
		RpcSetMoveInput(direction);
	}


	private void FixedUpdate()
	{
		if (_isDead)
		{
			_velocity = 0;
			return;
		}

		var moveDirection = _moveInput;
		moveDirection.y = 0;
		// Only x counts, and normalizing makes any nonzero x full strength: input (0.3,0.9)
		// becomes (1,0), so the desired speed is maxMoveSpeed.
		moveDirection = moveDirection.normalized;
		
		float desiredSpeed = moveDirection.x * maxMoveSpeed;
		
		float targetAcceleration = Mathf.Abs(desiredSpeed) > 0.01f ? acceleration : deceleration;
		
		// Example: acceleration 50 with a step of 0.02 changes the speed by 1 per step, reaching 5
		// in five steps.
		_velocity = Mathf.MoveTowards(_velocity, desiredSpeed, targetAcceleration * Time.fixedDeltaTime);
		_velocity = Mathf.Clamp(_velocity, -maxMoveSpeed, maxMoveSpeed);;
	}

	public void SetLocalPlayer()
	{
		_meUI.SetActive(true);
	}

}
