/*
 * Drives an enemy's animator parameters through a networked animator wrapper, turning attack and
 * move events and stat values into triggers, bools and floats. Awake caches the wrapper and
 * subscribes to stat initialisation and, when data-driven attack speed is enabled, to stat
 * changes. The trigger and bool writers return early unless running on the server, so those
 * parameters are only set server-side. The attack speed sent to the animator is the attack-speed
 * stat times a stored base attack clip length, and the move speed is the current speed relative to
 * the speed captured at stat init.
 */
using MemoryPack;
using Mirror;
using UnityEngine;

public class EnemyAnimation : LivingEntityAnimation, IAttackAnimation, IMovementAnimation
{
    [SerializeField] private float _moveAnimationSpeedMultiplier = 1;
    [SerializeField] private bool _applyDataAttackSpeed = true;
    private float _baseAttackAniLength = 1;

    private CustomNetworkAnimator _customNetworkAnimator;

	private static readonly int Attack = Animator.StringToHash("Attack");
	private static readonly int IsAttacking = Animator.StringToHash("IsAttacking");
	public static readonly int AttackSpeed = Animator.StringToHash("AttackSpeed");
	private static readonly int AttackReady = Animator.StringToHash("AttackReady");
	private static readonly int AttackValue = Animator.StringToHash("AttackValue");
	private static readonly int IsMove = Animator.StringToHash("isMove");
	private static readonly int MoveSpeed = Animator.StringToHash("MoveSpeed");
    
    private bool _prevIsMoving;
    private float _baseMoveSpeed;
    
    /// <summary>
    /// Same product that OnStatChanged and SetAnimationMultiplier pass to SetAttackSpeed; with
    /// attack speed 1.5 and base length 2 it reads 3.
    /// </summary>
    public float AttackSpeedMultiplier => (CurrentEntity.Stat.AttackSpeed.Value * _baseAttackAniLength);

    private MonsterStateController _monsterStateController;

    protected override void Awake()
    {
        _customNetworkAnimator = GetComponentInChildren<CustomNetworkAnimator>();
        _monsterStateController = GetComponent<MonsterStateController>();
        
        // Each stat initialisation resets the move edge state and captures a new move-speed
        // baseline.
        CurrentEntity.OnInitStatEvent += OnInitStat;
        if (_applyDataAttackSpeed)
            CurrentEntity.Stat.OnStatChanged += OnStatChanged;
        
        base.Awake();
    }
    
    private void OnStatChanged(StatType type, byte[] value)
    {
        if (type == StatType.AttackSpeed)
            SetAttackSpeed(CurrentEntity.Stat.AttackSpeed.Value * _baseAttackAniLength);
    }

    /// <summary>
    /// Because the baseline is captured first, the SetMoveSpeed call below yields a ratio of 1 (or
    /// 0 when the baseline is 0) times the serialized multiplier.
    /// </summary>
    private void OnInitStat()
	{
		_prevIsMoving = false;
        _baseMoveSpeed = CurrentEntity.Stat.MoveSpeed.Value;
        SetMoveSpeed(CurrentEntity.Stat.MoveSpeed.Value);
    }

    public void OnAttack()
	{
        if (isServer == false)
        {
            return;
        }

        _customNetworkAnimator.SetTrigger(Attack);
    }

	public void OnAttackReady()
	{
		if (isServer == false)
		{
			return;
		}

		_customNetworkAnimator.SetTrigger(AttackReady);
	}

    public void OnMoveStateChanged(bool isMoving)
    {
        // Only changes are forwarded: repeated calls with the same value send nothing, and the
        // stored state goes back to false on each stat init.
        if (_prevIsMoving == isMoving)
	    {
            return;
	    }

	    _prevIsMoving = isMoving;
	    
	    RpcOnMoveStateChanged(isMoving);
    }

    private void RpcOnMoveStateChanged(bool isMoving)
    {
        if (isServer == false)
        {
            return;
        }
	    
        _customNetworkAnimator.SetBool(IsMove, isMoving);
    }

    public void OnIsAttackingChanged(bool isAttacking)
    {
        if (isServer == false)
        {
            return;
        }

        _customNetworkAnimator.SetBool(IsAttacking, isAttacking);
    }

    public void SetAttackSpeed(float speed)
	{
		// A public caller may reach this before Awake has cached the wrapper, so it is looked up
		// again; if it is still missing, the error is logged and the speed is dropped.
		if (_customNetworkAnimator == null)
		{
            _customNetworkAnimator = GetComponentInChildren<CustomNetworkAnimator>();

			if (_customNetworkAnimator == null)
			{
				Debug.LogError($"CustomNetworkAnimator is null");

				return;
			}
		}

		_customNetworkAnimator.SetFloat(AttackSpeed, speed);
	}

    public void SetMoveSpeed(float moveSpeed)
	{
		// Ratio of the given speed to the init-time speed, with a zero baseline giving 0 instead
		// of a division by zero; baseline 4, speed 6 and multiplier 1 send 1.5.
		var multiplier = _baseMoveSpeed == 0 ? 0 : (moveSpeed / _baseMoveSpeed);
		// Silently skipped when no wrapper has been found.
		_customNetworkAnimator?.SetFloat(MoveSpeed, multiplier * _moveAnimationSpeedMultiplier);
	}
	
	public void SetAttackValue(float value)
	{
		_customNetworkAnimator.SetFloat(AttackValue, value);
	}

	/// <summary>
	/// The given state length becomes the new base attack length and the animator speed is
	/// recomputed from it; nothing happens when data-driven attack speed is off.
	/// </summary>
	public void SetAnimationMultiplier(float stateLength)
	{
		if (_applyDataAttackSpeed == false)
			return;
		
		if (float.IsPositiveInfinity(_baseAttackAniLength) || float.IsNegativeInfinity(_baseAttackAniLength) || _baseAttackAniLength == 0 || float.IsNaN(_baseAttackAniLength))
		{
			Debug.LogError("BaseAttackAniLength is invalid");
			_baseAttackAniLength = 1;
		}
		
		_baseAttackAniLength = stateLength;
		SetAttackSpeed(CurrentEntity.Stat.AttackSpeed.Value * _baseAttackAniLength);
	}

	public CustomNetworkAnimator GetNetworkAnimator()
	{
		return _customNetworkAnimator;
	}

	public override bool Weaved()
	{
		return true;
	}
}
