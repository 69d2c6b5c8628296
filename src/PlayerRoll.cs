/*
 * Runs a networked dodge roll for a player. The owning client checks cooldown and state, picks a
 * direction and shortens the distance against obstacles. It then starts the roll locally and sends
 * it to the server, which relays it to the other clients. While the roll's DOTween sequence exists
 * the player counts as rolling, most incoming damage is cancelled and the Roll state condition is
 * set. Movement runs as a fixed-step tween whose positions pass through RollMoveProcessor, and
 * cancelling the held item's tween ends the roll. Presses made up to EnterFirstTime seconds before
 * the cooldown ends are buffered and fired from FixedUpdate.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using DG.Tweening;
using CyvaVan.Util;
using CyvaVan.Util.Enum;
using Mirror;
using Scripts.Util;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using ZLinq;
using Debug = UnityEngine.Debug;

public class PlayerRoll : NetworkBehaviour, IPlayerInput
{
    [FormerlySerializedAs("_rootCollider2D")]
    [SerializeField]
    private Collider2D rootCollider2D;

    public Collider2D RootCollider2D => rootCollider2D;

    /// <summary>
    /// Rolling lasts from ClientRoll creating the sequence until StopRoll or OnDestroy clears it,
    /// not just while the tween is playing.
    /// </summary>
    public bool IsRolling => _rollSequence != null;
    private PlayerConditionController _conditionController;
    private Player _player;
    private PlayerAnimation _playerAnimation;
    private PlayerMove _playerMove;
    private PlayerStatStorage _playerStatStorage;
    private Sequence _rollSequence;
    private Tween    _moveTween;
    /// <summary>
    /// Length of the input buffer window: a press this many seconds or less before the cooldown
    /// ends is kept and fired once the cooldown is over.
    /// </summary>
    private const  float EnterFirstTime = 0.2f;

    [SerializeField]
    private AnimationCurve rollCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);

    private Vector2 _currentVelocity;
    public  Vector2 RollingVelocity => _currentVelocity;
    /// <summary>
    /// Time since the last roll, counted only on the owning client; a roll needs it to reach
    /// RollCoolTime.
    /// </summary>
    private float   _timer;

    private async UniTask InitializeWhenStatsReady()
    {
        await UniTask.WaitUntil(_playerStatStorage.IsInitialized);
        if (NetworkServer.active) OnRollValueChanged();

        // Starting the timer at the full cooldown makes the first roll available at once; the wait
        // above guarantees RollCoolTime has a value to read.
        _timer = _playerStatStorage.RollCoolTime.Value;
    }

    /// <summary>
    /// Single-slot result buffer shared by every raycast here; after a hit it is reset to default
    /// so the next check does not read the old result.
    /// </summary>
    private readonly RaycastHit2D[] _hit = new RaycastHit2D[1];

    public readonly Processor<Sequence, Vector2>  RollProcessor     = new();
    public readonly Processor<Player, Vector2>    RollMoveProcessor = new();

    #region Awake

    private void Awake()
    {
        _player           = GetComponent<Player>();
        _playerMove       = GetComponent<PlayerMove>();
        _playerAnimation  = GetComponent<PlayerAnimation>();
        _playerStatStorage = GetComponent<PlayerStatStorage>();

        _conditionController = GetComponent<PlayerConditionController>();

        if (NetworkServer.active)
        {
            // Only the server updates the animation roll speed when either stat changes.
            _playerStatStorage.RollDuration.OnValueChanged += OnRollValueChanged;
            _playerStatStorage.RollAnimationMultiplier.OnValueChanged += OnRollValueChanged;
        }
        _player.TakeDamagePreProcessor.AddPreProcessor(TakeDamagePreProcessor);
    }

    private void TakeDamagePreProcessor(AttackEvent attackEvent)
    {
        if(!IsRolling) return;
        // While rolling, damage is zeroed and marked unprocessable, except damage whose type
        // carries any of these flags (flame, poison, starvation, IgnoreRolling and the rest),
        // which still lands.
        if(attackEvent.damageType.HasAnyFlag(DamageType.NormalFlame | DamageType.Trait | DamageType.BackBreak | DamageType.BlueFlame | DamageType.Starvation | DamageType.Toxic | DamageType.NormalPoison | DamageType.IgnoreRolling)) return;
            attackEvent.damage            = 0;
            attackEvent.isProcessable    = false;
    }

    private void Start()
    {
        _player.Item.OnPickupEvent += OnPickup;
    }

    #endregion

    #region Update

    private void Update()
    {
        if(!_player.isOwned)    return;
        // Only the owner decides when to roll, so only it advances the timer, scaled by
        // TimeManager's InverseTimeScale instead of plain deltaTime.
        _timer += Time.deltaTime * TimeManager.Instance.InverseTimeScale;
    }

    public void OnInput(InputAction.CallbackContext context)
    {
        if (!context.performed) return;
        OnRollButtonDown();
    }

    #endregion

    public event Action<Vector3> OnRpcRoll;

    #region [SyncVar Event]

    private void OnRollValueChanged()
    {
        if(!_playerStatStorage.RollDuration.IsInitialized)    return;
        if(!_playerStatStorage.RollAnimationMultiplier.IsInitialized)    return;
        // The two stats sync separately, so both must have values first; the animation speed is
        // their product, e.g. duration 0.5 and multiplier 1.2 give 0.6.
        float rollDuration                          = _playerStatStorage.RollDuration.Value * _playerStatStorage.RollAnimationMultiplier.Value;
        _playerAnimation.SetRollSpeed(rollDuration);
    }

    #endregion
    public override void OnStartAuthority()
    {
        base.OnStartAuthority();
        InitializeWhenStatsReady().Forget();
    }

    private void OnPickup(object sender, ItemEventArgs e)
    {
        _player.Item.CancelItemTween();
    }

    #region Roll

    public void Roll()
    {
        // Cooldown, state and zero move speed each block the roll before any side effect such as
        // cancelling a dance or resetting the timer.
        if(_timer < _playerStatStorage.RollCoolTime.Value)    return;
        if(!_conditionController.CanRoll) return;


        if (_player.Stat.MoveSpeed is {Value: 0})   return;

        _player.PlayerController.PlayerDance.CancelDance();
        if (isLocalPlayer)
        {
            TutorialActionTracker.MarkCompleted(TutorialAction.Roll);
        }
        _timer = 0;
        Vector2 direction = _playerMove.InputDir;
        // With no movement input the player rolls toward the side they face.
        if (direction == Vector2.zero)
            direction = _player.Watching.IsWatchingLeft ? Vector2.left : Vector2.right;
        // Roll length grows with move speed up to a cap: MoveSpeed 6 and MaxRollDistance 2 give
        // min(3, 2) = 2, so RollDistance 1.5 yields a vector of length 3. The absolute value
        // ignores the speed's sign, which ClientRoll handles.
        float multiplier = Mathf.Min(Mathf.Abs(_player.Stat.MoveSpeed.Value) / 2, _playerStatStorage.MaxRollDistance);
        Vector2 rollVector =
            _playerStatStorage.RollDistance.Value * multiplier * direction;
        _playerAnimation.SetRollDir(direction.x > 0 ? 1 : -1);
        _playerAnimation.Roll();
        _player.Item.CancelItemTween();

        if (NetworkServer.active)
        {
            OnRollValueChanged();
        }

        ContactFilter2D filter = new()
        {
            useTriggers = false,
            useLayerMask = true
        };
        filter.SetLayerMask(_playerMove.KnockBackLayerMask);
        // Casts from the collider's centre, not the transform pivot.
        var detectPos = (Vector2)rootCollider2D.transform.position + rootCollider2D.offset;

        if(_player.Collider2D == null) return;
        // Shortens the roll at the first knock-back-layer obstacle: a hit 2 units away gives
        // length 2, then 10% is removed to stop at 1.8; vectors of 0.1 or less are kept whole.
        Physics2D.Raycast(detectPos, rollVector, filter, _hit, rollVector.magnitude);
        var hit = _hit[0];
        if (hit)
        {
            rollVector = hit.point - detectPos;
            if (rollVector.magnitude > 0.1f)
            {
                rollVector -= rollVector * 0.1f;
            }
            _hit[0]            = default;
        }

        // The owner starts its roll right away, and CmdRoll lets the server raise OnServerRoll and
        // broadcast the roll to the other clients.
        CmdRoll(rollVector);
        ClientRoll(rollVector);
    }

    private void StopRoll()
    {
        // Returns when no sequence is live, so repeated cancel events do nothing; clearing
        // _rollSequence is what makes IsRolling false.
        if (_rollSequence == null) return;
        _conditionController.RemoveStateCondition(PlayerState.Roll);
        _rollSequence.Kill();
        _rollSequence = null;
        _player.Item.itemSpriteTransform.localRotation = Quaternion.identity;
    }


    public  event Action<Vector2> OnServerRoll;
    [Command]
    private void CmdRoll(Vector2 direction)
    {
        OnServerRoll?.Invoke(direction);
        RpcRoll(direction);
    }

    [ClientRpc]
    private void RpcRoll(Vector2 direction)
    {
        // The owner already ran ClientRoll in Roll, so only other clients start it here, while
        // every client plays the sound and raises OnRpcRoll.
        if(!isOwned)    ClientRoll(direction);
        ExecuteRollEvent(direction);
    }

    public void ExecuteRollEvent(Vector2 direction)
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Roll,
            Position = _player.Center.position,
            Volume = 1,
            MinDistance = EnterFirstTime,
            MaxDistance = 4,
            IsRandomPitch = true,
        });
        OnRpcRoll?.Invoke(direction);
    }

    private void ClientRoll(Vector2 direction)
    {
        _playerAnimation.ResetStopRollTrigger();
        // Cancelling the item's tween is the signal that ends the roll through StopRoll.
        _player.Item.OnTweenCancel += StopRoll;

        _rollSequence = DOTween.Sequence();
        _conditionController.AddStateCondition(PlayerState.Roll);

        // Without a duration the roll cannot be timed, so the newly created sequence and state are
        // undone at once.
        if (!_playerStatStorage.RollDuration.IsInitialized)
        {
            StopRoll();
            return;
        }

        RollProcessor.Process(_rollSequence, direction,
            (rollSequence, processedDirection) =>
            {
                // A negative move speed sends the roll the opposite way from the vector computed
                // in Roll.
                if (_player.Stat.MoveSpeed.Value < 0f)
                {
                    processedDirection *= -1f;
                }


                // Duration scales with how much of the full roll length is travelled, which keeps
                // the speed constant: a shortened 1.8 out of a full 3 takes 0.6 × RollDuration. A
                // zero-length vector gives 0 and ends the roll below.
                var duration = _playerStatStorage.RollDuration.Value * processedDirection.magnitude /
                                    (Mathf.Min(Mathf.Abs(_player.Stat.MoveSpeed.Value) / 2,
                                        _playerStatStorage.MaxRollDistance) *
                                           _playerStatStorage.RollDistance.Value);

                Vector2 destination = (Vector2)transform.position + processedDirection;
                Item    item        = _player.Item;
                // While the item is held the player stays in place, but the roll state and
                // callbacks still run.
                if (item.IsHeld) destination = transform.position;

                _currentVelocity = (destination - (Vector2)transform.position) / duration;
                if (duration <= 0 || float.IsNaN(duration))
                {
                    OnRollEnd();
                    return;
                }


                // Fixed-step update that ignores timeScale; each step's position goes through
                // RollMoveProcessor, whose callback writes transform.position.
                _moveTween = transform.DOMove(destination, duration).SetEase(rollCurve)
                                      .OnUpdate(() =>
                                       {
                                           RollMoveProcessor.Process(_player, transform.position,
                                               (_, position) => { transform.position = position; });
                                       }).SetUpdate(UpdateType.Fixed, true);
                _moveTween.WithCancellation(item.TweenCts);


                // Eases the item sprite back to its offset over the same duration; this joined
                // tween gives the sequence its length before OnRollEnd is appended.
                if (!item.IsHeld)
                {
                    rollSequence.Join(item.itemSpriteTransform.DOLocalMove(item.itemSpriteTransformOffset, duration)
                                          .SetEase(rollCurve)).SetUpdate(UpdateType.Fixed, true);
                }

                rollSequence.OnUpdate(() =>
                {
                    ContactFilter2D filter = new()
                    {
                        useTriggers  = false,
                        useLayerMask = true,
                    };
                    filter.SetLayerMask(_playerMove.KnockBackLayerMask);
                    // Each update casts 0.4 units along the roll from 0.2 behind the player, so an
                    // obstacle within 0.2 ahead kills the movement tween while the sequence still
                    // runs on to OnRollEnd.
                    Physics2D.Raycast((Vector2)transform.position - processedDirection.normalized * 0.2f,
                        processedDirection, filter, _hit, 0.4f);

                    if (!_hit[0]) return;
                    Debug.DrawLine(transform.position, _hit[0].point, Color.red, 1f);
                    _hit[0] = default;

                    _moveTween?.Kill();
                });
                rollSequence.AppendCallback(OnRollEnd);
                // Cancelling the item's token ends the sequence without throwing.
                rollSequence.WithCancellation(item.TweenCts).SuppressCancellationThrow();
            });
    }

    private void OnRollEnd()
    {
        // This is the same cancellation ClientRoll tied StopRoll to; the last RollMoveProcessor
        // pass applies the processed position once more after movement stops.
        _player.Item.CancelItemTween();
        _conditionController.RemoveStateCondition(PlayerState.Roll);
        RollMoveProcessor.Process(_player, transform.position,
            (_, position) => { transform.position = position; });
    }

    private void SetPlayerInvincible(bool value)
    {
        _player.IsInvincible = value;
        OnSetInvincible?.Invoke(value);
    }

    public void InvokeSetPlayerInvincible(bool value)
    {
        SetPlayerInvincible(value);
    }
    public event Action<bool>OnSetInvincible;

    #endregion

    /// <summary>
    /// Set when a press falls inside the buffer window; FixedUpdate uses it and clears it after
    /// rolling.
    /// </summary>
    private bool _enterFirstReservation = false;
    private void FixedUpdate()
    {
        if(!_enterFirstReservation)  return;
        if(_timer < _playerStatStorage.RollCoolTime.Value)    return;
        Roll();
        _enterFirstReservation = false;
    }

    public void OnRollButtonDown()
    {
        if(!_playerStatStorage.RollDuration.IsInitialized)    return;
        // With RollCoolTime 1, a press at timer 0.7 is more than 0.2 early and is dropped, at 0.85
        // it is buffered, and at 1 or later the roll starts now.
        if(_timer + EnterFirstTime < _playerStatStorage.RollCoolTime.Value)    return;
        if (_timer < _playerStatStorage.RollCoolTime.Value)
        {
            _enterFirstReservation =  true;
        }
        else
        {
            Roll();
        }
    }

    private void OnDestroy()
    {
        if (_rollSequence != null)
        {
            // Kills a live sequence so its callbacks cannot run after the object is destroyed.
            _rollSequence.Kill();
            _rollSequence = null;
        }
    }

    public void CancelRoll()
    {
        if(!IsRolling)  return;
        // Cancels the item tween and also calls StopRoll directly.
        _player.Item.CancelItemTween();
        StopRoll();
    }
}
