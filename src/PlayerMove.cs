/*
 * Drives a networked player's movement and knockback. In Update, an owned player either floats in
 * ending mode, where velocity, spin and drag are applied straight to the transform, or turns
 * processed input into _realMove scaled by move speed. FixedUpdate then writes the processed
 * _realMove into the rigidbody. Damage events lead to a timed DOTween knockback, or to a super
 * knockback that raycasts against knockBackLayerMask and plays a wall impact if it hits. The
 * knockback paths finish through StopKnockBack, which clears the flags and restores the item
 * sprite. On the server, LateUpdate adds the distance moved to the statistics.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using Scripts.Util;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

[RequireComponent(typeof(Player))]
public class PlayerMove : MonoBehaviour, IPlayerInput
{
    /// <summary>
    /// Layers that stop both knockback raycasts, so a knocked-back player halts at whatever this
    /// mask hits.
    /// </summary>
    [SerializeField] private LayerMask knockBackLayerMask;

    private PlayerConditionController _conditionController;
    /// <summary>
    /// The single active knockback tween; each new knockback kills it first, and killing it runs
    /// StopKnockBack through OnKill.
    /// </summary>
    private Sequence _knockBackSequence;
    private Player _player;
    private PlayerAnimation _playerAnimation;
    private PlayerObjectController _playerObjectController;
    /// <summary>
    /// Position sampled on the previous server frame by CountMoveDistance.
    /// </summary>
    private Vector2 _prevPos;
    private Rigidbody2D _rb;

    /// <summary>
    /// Sampled with normalized time 0..1 and added as an upward offset to the item sprite during an
    /// open-air super knockback; the wall curve below is used when the raycast hits.
    /// </summary>
    [SerializeField] private AnimationCurve _superKnockBackHightCurve;
    [SerializeField] private AnimationCurve _superWallKnockBackHightCurve;
    [SerializeField] private GameObject _wallEffect;

    public Rigidbody2D Rigidbody2D => _rb;

    /// <summary>
    /// Desired velocity written by Move or SetRealMove in Update and consumed by FixedUpdate, which
    /// keeps input handling per frame and physics per fixed step.
    /// </summary>
    private Vector3 _realMove = Vector3.zero;

    /// <summary>
    /// Move and EndingMove both route raw input through this, together with the player, and act
    /// only inside its callback.
    /// </summary>
    public Processor<Vector2, Player> InputProcessor { get; } = new();
    public Processor<Vector2> MoveProcessor { get; } = new();
    private bool _activeMove = true;

    public void SetRealMove(Vector3 move)
    {
        
        _realMove = move;
    }

    private bool _isEndingMode = false;

    public Vector2 InputDir { get; private set; }
    public Vector3 MoveDir => _realMove;
    public Vector3 NormalizeMoveDir => _realMove.normalized;

    public LayerMask KnockBackLayerMask => knockBackLayerMask;
    public bool ActiveMove => _activeMove;

    #region Ending

    /// <summary>
    /// Velocity integrated by hand in ending mode, where the transform is moved directly instead of
    /// through the rigidbody.
    /// </summary>
    private Vector2 _endingVelocity = Vector2.zero;
    public Vector2 EndingMoveDir = Vector2.zero;

    /// <summary>
    /// Tunables for ending mode: acceleration per second, per-second damping factors, the speed and
    /// spin caps, and the strength of wall reflection, push and spin.
    /// </summary>
    [SerializeField] private float _endingMoveSpeed = 3f;
    [SerializeField] private float _endingLinearDrag = 0.5f;
    [SerializeField] private float _endingAngularDrag = 0.5f;
    [SerializeField] private float _endingMaxSpeed = 4f;
    [SerializeField] private float _endingWallBounceForce = 0.5f;
    [SerializeField] private float _endingWallBounceDrag = 0.5f;
    [SerializeField] private float _endingWallRotateForce = 0.5f;
    [SerializeField] private float _endingMaxRotateVelocity = 10f;

    private float _endingRotateVelocity;
    /// <summary>
    /// Latch so that only the first contact of a wall collision bounces; OnCollisionExitWithWall
    /// clears it.
    /// </summary>
    private bool _isEndingWallBounce;


    public bool IsEndingMode
    {
        get => _isEndingMode;
        // Every assignment resets all ending state whatever the value, so entering and leaving
        // both start from a slow downward drift of 0.7 and an upright rotation.
        set
        {
            _endingVelocity = Vector2.down * 0.7f;
            _endingRotateVelocity = 0;
            EndingMoveDir = Vector2.zero;
            _isEndingWallBounce = false;

            _isEndingMode = value;
            transform.rotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// Example with speed 3 and a 0.02 s frame: rightward input adds 0.06 to x each frame, the
    /// total is capped at 4, and drag 0.5 then scales it by 0.99.
    /// </summary>
    private void EndingMove()
    {
        InputProcessor.Process(InputDir, _player, (processedDir,player) =>
        {
            player.Move.EndingMoveDir = processedDir;
        });
        _endingVelocity += EndingMoveDir.normalized * _endingMoveSpeed * Time.deltaTime;

        // Spin is only gained from wall hits; it is clamped here before it rotates the transform.
        _endingRotateVelocity = Mathf.Clamp(_endingRotateVelocity, -_endingMaxRotateVelocity, _endingMaxRotateVelocity);
        _endingVelocity = Vector2.ClampMagnitude(_endingVelocity, _endingMaxSpeed);


        transform.position += (Vector3)_endingVelocity * Time.deltaTime;
        transform.rotation = Quaternion.Euler(0, 0, _endingRotateVelocity * Time.deltaTime) * transform.rotation;


        // Damping is applied after the move, so the velocity shrinks gradually from frame to
        // frame.
        _endingVelocity *= 1 - _endingLinearDrag * Time.deltaTime;
        _endingRotateVelocity *= 1 - _endingAngularDrag * Time.deltaTime;
    }

    /// <summary>
    /// The normal is normalized first. Outside ending mode, or while a bounce is latched, nothing
    /// happens. Otherwise the velocity is reflected, scaled by the bounce drag and clamped, then
    /// pushed along the normal and upward. A normal of (1,0) gives a push direction of about
    /// (0.83,0.55).
    /// </summary>
    public void OnCollisionWithWall(Vector2 wallNomal, float rotateStrength = 1f)
    {
        wallNomal.Normalize();
        if (!IsEndingMode) return;

        if (_isEndingWallBounce) return;
        _isEndingWallBounce = true;

        var reflect = Vector2.Reflect(_endingVelocity, wallNomal) * _endingWallBounceDrag;

        _endingVelocity = Vector2.ClampMagnitude(reflect, _endingMaxSpeed);

        var bounceVector = (wallNomal * 1.5f + Vector2.up).normalized;
        _endingVelocity += bounceVector * _endingWallBounceForce;

        // A normal with negative x adds positive spin and any other normal adds negative spin;
        // rotateStrength scales the amount.
        if (wallNomal.x < 0)
        {
            _endingRotateVelocity += _endingWallRotateForce * rotateStrength;
        }
        else
        {
            _endingRotateVelocity -= _endingWallRotateForce * rotateStrength;
        }
    }

    public void OnCollisionExitWithWall()
    {
        if (!IsEndingMode) return;
        _isEndingWallBounce = false;
    }

    #endregion

    /// <summary>
    /// KnockBack is removed before it is added, so it stays subscribed to damage events at most
    /// once.
    /// </summary>
    private void Awake()
    {
        _conditionController = GetComponent<PlayerConditionController>();
        _rb = GetComponent<Rigidbody2D>();
        _playerAnimation = GetComponent<PlayerAnimation>();
        _playerObjectController = GetComponent<PlayerObjectController>();
        _player = GetComponent<Player>();


        _player.OnClientDamageTaken -= KnockBack;
        _player.OnClientDamageTaken += KnockBack;
    }

    /// <summary>
    /// Passing false stops movement input, network transform sync and physics simulation together,
    /// and zeroes any leftover velocity.
    /// </summary>
    public void NetworkConnectMove(bool active)
    {
        _activeMove = active;
        _player.Item.SetNetworkTransformEnabled(active, this);
        _rb.linearVelocity = Vector2.zero;
        _rb.simulated = active;
    }

    /// <summary>
    /// Runs only for the owning client once the object is initialized and the network client is
    /// ready; ending mode replaces normal movement for that frame.
    /// </summary>
    private void Update()
    {   
        if (!_playerObjectController.IsInitialized) return;
        if (!NetworkClient.ready) return;

        if (!_player.isOwned) return;

        if (IsEndingMode)
        {
            EndingMove();
            return;
        }

        Move();
    }

    private void FixedUpdate()
    {
        // Zeroed for every instance before the ownership check, so players this client does not
        // own never keep a physics velocity here.
        _rb.linearVelocity = Vector2.zero;
        if (!_player.isOwned) return;

        MoveProcessor.Process(_realMove, (processedMove) =>
        {
            _rb.linearVelocity = processedMove;
        });
    }

    private void LateUpdate()
    {
        // Distance statistics are gathered on the server only.
        if (!NetworkServer.active) return;
        CountMoveDistance();
    }


    /// <summary>
    /// Only stores the raw vector; Update turns it into movement on the next frame. Any move input
    /// also cancels a dance.
    /// </summary>
    public void OnInput(InputAction.CallbackContext context)
    {
        var input = context.ReadValue<Vector2>();
        SetInputDirection(input); // 고스트도 일단 넘어가긴 함.
        _player.PlayerController.PlayerDance.CancelDanceFromMove(context);
    }

    private void CountMoveDistance()
    {
        var currentPos = transform.position;
        var distance = Vector3.Distance(_prevPos, currentPos); // 무조건 양수임.
        // Updated before the Lobby check, so distance walked in the lobby is dropped instead of
        // being counted later.
        _prevPos = currentPos;

        var sceneName = SceneManager.GetActiveScene().name;
        if (sceneName == "Lobby") return;

        GameStatistic.AddScore(_player, StatisticType.MoveDistance, distance);
    }

    /// <summary>
    /// The callback reads fields through player.Move instead of this. Direction becomes zero while
    /// movement is frozen, conditions forbid it, or a UI stack is open for the local player. Input
    /// (1,1) at speed 5 gives roughly (3.54,3.54).
    /// </summary>
    private void Move()
    {
        InputProcessor.Process(InputDir, _player, (processedDir, player) =>
        {
            var conditionController = player.Move._conditionController;

            Vector3 dir;
            if (player.IsFreezeMove || player.IsFreeze
                                    || conditionController.CanMove is false
                                    || (UIStackManager.IsUIStackActive && player.isLocalPlayer))
                dir = Vector3.zero;
            else
                dir = processedDir;

            var prevMove = player.Move._realMove;
            player.Move._realMove = dir.normalized * player.Stat.MoveSpeed.Value;
            
            // Only changes are passed to player.SetRealMove: on the server for Local and AI
            // players, and on a client for Local players only.
            if (prevMove != player.Move._realMove)
            {
                if(NetworkServer.active)
                {
                    var playerType = player.PlayerController.PlayerType;
                    if (playerType == PlayerType.Local || playerType == PlayerType.AI)
                    {
                        player.SetRealMove(player.Move._realMove);
                    }
                }
                else
                {
                    if (player.PlayerController.PlayerType == PlayerType.Local)
                    {
                        player.SetRealMove(player.Move._realMove);
                    }
                }
            }

            // Horizontal input is multiplied by the x scale, so a mirrored player still faces the
            // right way: input x of -1 with scale x of -1 gives h = 1. Purely vertical input uses
            // y. A nonzero h sets the Move state and the animation direction.
            var h = dir.x != 0 ? dir.x * player.ScaleController.CurrentScale.x : dir.y;
            if (h == 0) conditionController.RemoveStateCondition(PlayerState.Move);
            else conditionController.AddStateCondition(PlayerState.Move);

            player.Move._playerAnimation.SetDir(h);
        });
    }

    /// <summary>
    /// Does nothing unless both the entity and its item are grounded, strength is nonzero, and the
    /// damage is not Burn, Poison or IgnoreKnockBack. Resistance 0.25 scales force, and later the
    /// duration, by 0.75. A strength of 10 or more always becomes a super knockback, which ignores
    /// knockBackTime.
    /// </summary>
    public void KnockBack(AttackEvent attackEvent)
    {
        if (_player.IsGroundedEntity is false) return;
        if (_player.Item.IsGrounded is false) return;

        if (attackEvent.strength == 0) return;
        if (attackEvent.damageType.HasAnyFlag(DamageType.Burn)
            || attackEvent.damageType.HasAnyFlag(DamageType.Poison)
            || attackEvent.damageType.HasAnyFlag(DamageType.IgnoreKnockBack))
            return;

        var knockBackResist = 1 - _player.Stat.KnockBackResistance.Value;
        var force = attackEvent.Force * knockBackResist;
        if (attackEvent.strength >= 10)
        {
            SuperKnockBack(force, attackEvent);
            return;
        }

        if (attackEvent.knockBackTime <= 0) return;
        KnockBack(force, attackEvent.knockBackTime * knockBackResist);
    }

    /// <summary>
    /// Kills the previous tween, then detaches StopKnockBack before CancelItemTween; the height
    /// task attaches it again. Grounding is cleared and the SuperKnockBack state is added until
    /// StopKnockBack runs.
    /// </summary>
    public void SuperKnockBack(Vector2 force, AttackEvent attackEvent)
    {
        if (!_player.Item.IsGrounded)
            return;

        _knockBackSequence?.Kill();
        _player.Item.OnTweenCancel -= StopKnockBack;

        _player.Item.CancelItemTween();

        IsKnockedBack = true;
        /* 상태 */
        _player.Item.IsGrounded = false;
        _conditionController.AddStateCondition(PlayerState.SuperKnockBack);

        // Total flight time. The copied event deals 1 damage on landing, and its strength and
        // knockBackTime of 0 make KnockBack return early if the event reaches it.
        var stunTime = 0.8f;

        var stunAttackEvent = new AttackEvent(attackEvent);
        stunAttackEvent.damage = 1;
        stunAttackEvent.strength = 0;
        stunAttackEvent.knockBackTime = 0;

        
        if (NetworkServer.active)
        {
            _player.IsFreezeMove = true;
        }

        // The ray starts at CenterPos and is as long as the force, so only a wall inside the
        // flight path counts.
        var ray = new Ray2D(_player.CenterPos, force);
        var filter = new ContactFilter2D()
        {
            useTriggers = false,
            useLayerMask = true,
            layerMask = knockBackLayerMask
        };
        var results = new RaycastHit2D[1];
        Physics2D.Raycast(ray.origin, ray.direction, filter, results, force.magnitude);


        _knockBackSequence?.Kill();
        _knockBackSequence = DOTween.Sequence();

        if (results[0])
        {
            var hitNormal = results[0].normal;
            var retForce = results[0].point - _player.CenterPos;
            Debug.DrawLine(transform.position, results[0].point, Color.red, 1f);
            Debug.DrawLine(results[0].point, results[0].point + results[0].normal, Color.blue, 1f);
            // Flight time shrinks in proportion to the distance: a force of 5 hitting at 2 gives
            // 0.8 × 0.4 = 0.32 s.
            var timeLeft = stunTime * (retForce.magnitude / force.magnitude);
            SuperWallKnockBackHightTask(retForce, timeLeft, results[0].normal, stunAttackEvent).Forget();
        }
        else
        {
            SuperKnockBackHightTask(force, stunTime, stunAttackEvent).Forget();
        }
    }

    /// <summary>
    /// The transform eases out along the full force while the sprite spins twice and rides the
    /// height curve as it lerps back to its offset. The loop ends on timeout or cancellation; a
    /// cancel during the awaited yield throws, which skips the final sprite reset and leaves it to
    /// StopKnockBack.
    /// </summary>
    private async UniTask SuperKnockBackHightTask(Vector2 force, float timeLeft, AttackEvent attackEvent)
    {
        var startTime = Time.time;

        var spriteStartLocalPos = _player.Item.itemSpriteTransform.localPosition;

        if(_player.isLocalPlayer)
            ShakeCamera.Instance.GoShake(2.0f, 0.5f);

        _player.Item.OnTweenCancel += StopKnockBack;
        _knockBackSequence.Append(
            transform.DOMove((Vector2)transform.position + force, timeLeft)
                .SetEase(Ease.OutSine));
        // Leftward force spins +720 degrees and any other force spins -720.
        var target = force.x < 0 ? 720 : -720;
        _knockBackSequence.Join(
            _player.Item.itemSpriteTransform.DOLocalRotate(new Vector3(0, 0, target), timeLeft, RotateMode.LocalAxisAdd)
                .SetEase(Ease.Linear));
        _knockBackSequence.WithCancellation(_player.Item.TweenCts);
        // The end callbacks cancel item tweens and then reset state; OnKill covers a sequence that
        // is killed early.
        _knockBackSequence.AppendCallback(() => _player.Item.CancelItemTween());
        _knockBackSequence.OnKill(StopKnockBack);
        _knockBackSequence.AppendCallback(StopKnockBack);

        while (!_player.Item.TweenCts.IsCancellationRequested)
        {
            await UniTask.Yield(PlayerLoopTiming.Update, _player.Item.TweenCts);

            if (startTime + timeLeft < Time.time) break;
            var t = (Time.time - startTime) / timeLeft;
            _player.Item.itemSpriteTransform.localPosition = Vector3.Lerp(spriteStartLocalPos, _player.Item.itemSpriteTransformOffset, t) +
                                                             Vector3.up * _superKnockBackHightCurve.Evaluate(t);
        }

        _player.Item.itemSpriteTransform.localPosition = _player.Item.itemSpriteTransformOffset;
        _player.Item.itemSpriteTransform.localRotation = _player.Item.itemSpriteTransformRotateOffset;
    }

    /// <summary>
    /// The player moves linearly to the hit point, then rebounds one unit along the reflected
    /// direction in 0.1 s while the sprite drops to the ground.
    /// </summary>
    private async UniTask SuperWallKnockBackHightTask(Vector2 force, float timeLeft, Vector2 normal,
        AttackEvent attackEvent)
    {
        var target = force.x < 0 ? 720 : -720;
        var bounceTime = 0.1f;

        var startTime = Time.time;

        var spriteStartLocalPos = _player.Item.itemSpriteTransform.localPosition;

        var targetPos = _player.CenterPos + force;
        
        if(_player.isLocalPlayer)
            ShakeCamera.Instance.GoShake(2.0f, 0.5f);

        _player.Item.OnTweenCancel += StopKnockBack;
        // The raycast started at CenterPos, so the offset from transform position is subtracted to
        // land the pivot correctly.
        Vector2 adj = _player.CenterPos - (Vector2)_player.transform.position;
        _knockBackSequence.Append(
            transform.DOMove(targetPos - adj, timeLeft).SetEase(Ease.Linear));
        _knockBackSequence.Join(
            _player.Item.itemSpriteTransform.DOLocalRotate(new Vector3(0, 0, target), timeLeft, RotateMode.LocalAxisAdd)
                .SetEase(Ease.Linear));
        _knockBackSequence.WithCancellation(_player.Item.TweenCts);

        var wallBounce = Vector2.Reflect(force, normal);
        _knockBackSequence.Append(
            transform.DOMove(targetPos + wallBounce.normalized - adj, bounceTime));
        _knockBackSequence.Join(
            _player.Item.itemSpriteTransform.DOLocalMoveY(_player.Item.itemSpriteTransformOffset.y, bounceTime)
                .SetEase(Ease.OutSine));
        _knockBackSequence.AppendCallback(() => _player.Item.CancelItemTween());
        _knockBackSequence.OnKill(StopKnockBack);
        _knockBackSequence.AppendCallback(StopKnockBack);

        Debug.DrawLine(targetPos, targetPos + wallBounce, Color.green, 1f);

        // The yield here takes no token, so cancellation reaches the impact branch instead of
        // throwing. The impact effect and camera shake still play when the knockback is cut short,
        // and the server applies the 1-damage event and a 0.4 s stun.
        while (true)
        {
            if (startTime + timeLeft < Time.time || _player.Item.TweenCts.IsCancellationRequested)
            {

                NetworkSingleton<EffectManager>.Instance.CreateEffect(_wallEffect,
                    _player.Item.itemSpriteTransform.position, normal);

                if (NetworkServer.active)
                {
                    _player.TakeDamage(attackEvent);
                    _player.LastingEffectHolder.Add(new LastingEffects.StunEffect(attackEvent.attacker, 0.4f));
                }

                if(_player.isLocalPlayer)
                    ShakeCamera.Instance.GoShake(2.0f, 0.5f);

                break;
            }

            var t = (Time.time - startTime) / timeLeft;
            _player.Item.itemSpriteTransform.localPosition = Vector3.Lerp(spriteStartLocalPos, _player.Item.itemSpriteTransformOffset, t) +
                                                             Vector3.up * _superWallKnockBackHightCurve.Evaluate(t);

            await UniTask.Yield();
        }

        _player.Item.itemSpriteTransform.localPosition = _player.Item.itemSpriteTransformOffset;
        _player.Item.itemSpriteTransform.localRotation = _player.Item.itemSpriteTransformRotateOffset;
    }

    /// <summary>
    /// Kills the previous sequence even when knockback is then refused. The ray starts at the
    /// transform position rather than CenterPos, and a hit shortens the move to the wall: force
    /// (4,0) against a wall 1.5 away covers 1.5 in the same time.
    /// </summary>
    private void KnockBack(Vector2 force, float time)
    {
        _knockBackSequence?.Kill();

        if (!_player.State.IsCanKnockBack) return;
        _player.Item.CancelItemTween();
        IsKnockedBack = true;


        _knockBackSequence = DOTween.Sequence();

        if (NetworkServer.active)
        {
            _player.IsFreezeMove = true;
        }


        var ray = new Ray2D(transform.position, force);
        var filter = new ContactFilter2D()
        {
            useTriggers = false,
            useLayerMask = true,
            layerMask = knockBackLayerMask
        };
        var results = new RaycastHit2D[1];

        Physics2D.Raycast(ray.origin, ray.direction, filter, results, force.magnitude);

        if (results[0])
        {
            force = results[0].point - (Vector2)transform.position;
        }

        // A floating item sprite is dropped first so the tweens below work from its grounded
        // transform.
        if (_player.Item.ItemSpriteIsFloating)
        {
            _player.Item.DropSpriteTransform(_player.Item.itemSpriteTransform.position, () => { });
        }

        _player.Item.OnTweenCancel -= StopKnockBack;
        _player.Item.OnTweenCancel += StopKnockBack;
        
        _knockBackSequence.Append(
            transform.DOMove((Vector2)transform.position + force, time));
        _knockBackSequence.Join(_player.Item.itemSpriteTransform.DOLocalMoveY(_player.Item.itemSpriteTransformOffset.y, time).SetEase(Ease.InQuad));
        _knockBackSequence.Join(
            _player.Item.itemSpriteTransform.DOLocalRotateQuaternion(_player.Item.itemSpriteTransformRotateOffset,
                time).SetEase(Ease.Linear));
        _knockBackSequence.AppendCallback(() => _player.Item.CancelItemTween());
        _knockBackSequence.AppendCallback(StopKnockBack);
        _knockBackSequence.OnKill(StopKnockBack);
        _knockBackSequence.WithCancellation(_player.Item.TweenCts);
    }

    /// <summary>
    /// Moves the transform linearly by deltaTime until the duration has passed; with a duration of
    /// 0 it snaps straight to the target. A cancel through TweenCts throws at the yield, so the
    /// snap and StopKnockBack below run only when the move completes.
    /// </summary>
    public async UniTask MoveToTarget(Vector3 target, float duration)
    {
        _player.Item.CancelItemTween();
        IsKnockedBack = true;

        if (NetworkServer.active)
        {
            _player.IsFreezeMove = true;
        }


        if (_player.Item.ItemSpriteIsFloating)
        {
            _player.Item.DropSpriteTransform(_player.Item.itemSpriteTransform.position, () => { });
        }

        var startPos = transform.position;

        var elapsed = 0f;

        _player.Item.OnTweenCancel -= StopKnockBack;
        _player.Item.OnTweenCancel += StopKnockBack;
        
        while (elapsed < duration)
        {
            transform.position = Vector3.Lerp(startPos, target, elapsed / duration);

            await UniTask.Yield(_player.Item.TweenCts);
            elapsed += Time.deltaTime;
        }

        transform.position = target;
        StopKnockBack();
    }

    /// <summary>
    /// Only resets knockback state; it does not kill _knockBackSequence.
    /// </summary>
    public void CancelKnockBack()
    {
        StopKnockBack();
    }

    public bool IsKnockedBack { get; private set; } = false;

    /// <summary>
    /// Can run more than once for a single knockback, through OnKill, the end callback and
    /// OnTweenCancel, so every step just sets a fixed value. The server lifts the movement freeze
    /// only for a player that is still alive.
    /// </summary>
    private void StopKnockBack()
    {
        IsKnockedBack = false;
        _player.Item.OnTweenCancel -= StopKnockBack;
        if (NetworkServer.active && !_player.IsDead)
        {
            _player.IsFreezeMove = false;
        }


        /* 상태 */
        _player.Item.IsGrounded = true;
        _conditionController.RemoveStateCondition(PlayerState.SuperKnockBack);
        _player.Item.itemSpriteTransform.localPosition = _player.Item.itemSpriteTransformOffset;
        _player.Item.itemSpriteTransform.localRotation = _player.Item.itemSpriteTransformRotateOffset;

        if (_player.Item.ItemSpriteIsFloating)
        {
            _player.Item.DropSpriteTransform(_player.Item.itemSpriteTransform.position, () => { });
        }
    }

    public void SetInputDirection(Vector2 moveDirection)
    {
        InputDir = moveDirection;
    }
}
