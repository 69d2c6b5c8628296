/*
 * Turns player input into networked item throws in three ways: a held charge with an aim preview,
 * a gamepad quick throw in the facing or last move direction, and a direct entry point for AI
 * players. Input callbacks and Update decide which way runs. Each way clamps a target inside an
 * elliptical range, predicts the throw locally with an id and sends that id to the server through
 * CmdThrow, which throws the item and notifies clients by RPC. A shared cooldown timer gates all
 * three, while IsCharging and the holder's IsCanPickUp flag track the charge and decide when
 * control guides are removed and re-added.
 */
using System;
using System.Threading;
using _02.Scripts;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using CyvaVan.Util;
using CyvaVan.Util.CommandInterpreter;
using Mirror;
using R3;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerThrow : NetworkBehaviour, IPlayerInput
{
    /// <summary>
    /// Added per unit of item weight to the stat's max range in GetThrowRange, so with -5.5 a
    /// weight of 0.4 lowers the range by 2.2.
    /// </summary>
    [SerializeField] private float maxThrowModifier = -5.5f;
    private ItemHolder _itemHolder;
    private Player _player;
    private PlayerAnimation _playerAnimation;
    private PlayerConditionController _playerConditionController;
    private PlayerItemHolderController _playerItemHolderController;
    public bool IsCharging { get; private set; }

    #region Throw

    /// <summary>
    /// Cancelled to end the current charge loop; replaced with a fresh source at each charge start
    /// and set to null on rollback.
    /// </summary>
    private CancellationTokenSource _throwCancelTokenSource = new();
    /// <summary>
    /// Mirrors whether the throw-charge button is held, as reported by OnInput.
    /// </summary>
    private bool _isThrowChargePressed;
    /// <summary>
    /// True while the gamepad aim stick is past the dead zone of magnitude 0.05 (squared 0.0025).
    /// </summary>
    private bool _isGamepadStickActive;

    #endregion

    #region QuickThrow

    private Vector2 Direction { get; set; }
    private ThrowPreview _throwPreview;
    /// <summary>
    /// Cancelled when the button or stick is released, which aborts a charge still waiting for an
    /// item to be held.
    /// </summary>
    private CancellationTokenSource _throwClickTokenSource = new();

    #endregion

    #region cooldown

    /// <summary>
    /// Seconds left before another throw may start; Update counts it down, and any value at or
    /// below zero means ready.
    /// </summary>
    private float _cooldownTimer;

    #endregion

    #region Guide

    private System.IDisposable _inputTypeDisposable;
    private const string ThrowGuideKey = "Settings_ControlThrow_Keyboard";
    private const string GamepadThrowGuideKey = "Settings_ControlThrow_Gamepad";
    private const string ThrowCancelGuideKey = "Settings_ControlThrowCancel_Keyboard";

    #endregion

    #region Last Direction

    /// <summary>
    /// Aim direction for quick throws when not in watching mode; starts as down and changes only on
    /// move input above the dead zone.
    /// </summary>
    private Vector2 _lastMoveDirection = Vector2.down;
    /// <summary>
    /// When true, quick throws aim with the watching or cursor direction instead of the last move
    /// direction; movement clears it and finished throws set it.
    /// </summary>
    private bool _isLastWatching;

    #endregion

    private void Awake()
    {
        _player = GetComponent<Player>();
        _itemHolder = GetComponent<ItemHolder>();
        _playerAnimation = GetComponent<PlayerAnimation>();
        _throwPreview = GetComponentInChildren<ThrowPreview>();
        _playerItemHolderController = GetComponent<PlayerItemHolderController>();
        _playerConditionController = GetComponent<PlayerConditionController>();
        _player.OnClientDeadEvent += OnClientDead;

        // Re-evaluates the throw guide each time InputType emits a value; disposed in OnDestroy.
        _inputTypeDisposable = InputManager.InputType
                                     .Subscribe(_ => UpdateGuide());

        // Hides the charge guide for the local player when the holder starts a throw, and restores
        // it on stop only if an item is still held and no charge is running.
        _itemHolder.OnThrowStartEvent += (_, _) =>
        {
            if (isLocalPlayer)
                ControlGuide.RemoveGuide(Controls.Instance.Player.ThrowCharge, ThrowGuideKey);
        };
        _itemHolder.OnThrowStopEvent += (_, _) =>
        {
            if (isLocalPlayer && _itemHolder.IsHoldingItem && !IsCharging)
                ControlGuide.AddGuide(Controls.Instance.Player.ThrowCharge, ThrowGuideKey);
        };

        // These handlers are attached to the shared Controls instance, so OnDestroy detaches them
        // again.
        Controls.Instance.Player.GamepadThrow.performed += OnGamepadThrowPerformed;
        Controls.Instance.Player.Move.performed += OnMovePerformed;
    }

    private void OnDestroy()
    {
        _player.OnClientDeadEvent -= OnClientDead;
        Controls.Instance.Player.GamepadThrow.performed -= OnGamepadThrowPerformed;
        Controls.Instance.Player.Move.performed -= OnMovePerformed;
        _inputTypeDisposable?.Dispose();
    }

    private void OnMovePerformed(InputAction.CallbackContext context)
    {
        if (!isLocalPlayer) return;
        var input = context.ReadValue<Vector2>();
        // Ignores input under magnitude 0.05 so a resting stick does not overwrite the last
        // direction.
        if (input.sqrMagnitude < 0.0025f) return;
        _lastMoveDirection = input.normalized;
        _isLastWatching = false;
    }

    private void OnGamepadThrowPerformed(InputAction.CallbackContext context)
    {
        if (InputManager.InputType.CurrentValue != InputType.Gamepad) return;
        var input = context.ReadValue<Vector2>();
        var sqrMag = input.sqrMagnitude;
        // A push past the dead zone starts a charge aimed in watching mode; a return to center
        // aborts a pending charge unless the throw-charge button is still held.
        _isGamepadStickActive = sqrMag >= 0.0025f;
        if (_isGamepadStickActive)
        {
            _isLastWatching = true;
            ThrowButtonDown();
        }
        else if (!_isThrowChargePressed)
            _throwClickTokenSource?.Cancel();
    }

    /// <summary>
    /// Completes a charged throw: predicts it locally, sends the same prediction id with CmdThrow
    /// and tracks the item briefly as thrown. It then tears down the charge state, preview and
    /// cancel guide and restores pickup and the camera offset.
    /// </summary>
    private void ConfirmThrow(Item item, Vector2 targetPosition)
    {
        if (isLocalPlayer) TutorialActionTracker.MarkCompleted(TutorialAction.Throw);
        _playerAnimation.ClientOnThrow();
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                                                       {
                                                           SoundEnum = SoundEnum.ThrowItem,
                                                           AudioType = AudioType.SFX,
                                                           Volume = 0.25f,
                                                           MinDistance = 0.2f,
                                                           MaxDistance = 8.0f,
                                                           IsRandomPitch = false,
                                                           Position = _player.CenterPos
                                                       });

        var predictionUuid = _itemHolder.PredictThrowWithId(item, targetPosition);
        CmdThrow(targetPosition, item, predictionUuid);
        _playerItemHolderController.AddThrowedItem(item);
        RemoveBeforeThrowedItemsAsync(item).Forget();

        // OnThrowChargeStop is a command, so this also stops the charge animation and restores
        // pickup on the server.
        OnThrowChargeStop();
        if (isLocalPlayer)
            _playerAnimation.ClientThrowChargeStop();
        EndThrow(_throwCancelTokenSource);
        _itemHolder.IsCanPickUp = true;
        IsCharging = false;
        OnThrowEvent?.Invoke(false);
        _isLastWatching = true;
        if (isLocalPlayer && !_player.IsDead && _itemHolder.ComputedItem)
        {
            ControlGuide.AddGuide(Controls.Instance.Player.ThrowCharge, ThrowGuideKey);
            ControlGuide.AddGuide(Controls.Instance.Player.Throw, GamepadThrowGuideKey);
        }

        // Puts the camera target offset back to its rest height of 0.6, undoing the aim lead from
        // the charge loop, except for AI-controlled players.
        var framingTransposer = Define.CinemachineCamera.GetCinemachineComponent<CinemachinePositionComposer>();
        if (framingTransposer && _player.PlayerController.PlayerType != PlayerType.AI)
            framingTransposer.TargetOffset = new Vector3(0, 0.6f, 0);
    }


    /// <summary>
    /// With a gamepad, a press without the aim stick is a quick throw and the stick drives
    /// charging. With keyboard and mouse a press starts a charge, and the release confirms it
    /// inside the charge loop.
    /// </summary>
    public void OnInput(InputAction.CallbackContext context)
    {
        if (InputManager.InputType.CurrentValue == InputType.Gamepad)
        {
            if (context.performed)
            {
                _isThrowChargePressed = true;

                if (!_isGamepadStickActive)
                    QuickThrow(_isLastWatching ? _player.Watching.direction : _lastMoveDirection);
            }
            else if (context.canceled)
            {
                _isThrowChargePressed = false;
                // Releasing cancels the click wait only when the stick is not also holding the
                // charge.
                if (!_isGamepadStickActive)
                    _throwClickTokenSource?.Cancel();
            }

            return;
        }

        if (context.performed)
        {
            _isThrowChargePressed = true;
            ThrowButtonDown();
        }
        else if (context.canceled)
        {
            _isThrowChargePressed = false;
            if (!_isGamepadStickActive)
                _throwClickTokenSource?.Cancel();
        }
    }

    /// <summary>
    /// Throws at once without a preview, at 80% of the range in the aim direction, then starts the
    /// cooldown.
    /// </summary>
    private void QuickThrow(Vector2 lookDirection)
    {
        if (!isLocalPlayer) return;
        if (!_itemHolder.IsHoldingItem) return;
        if (!_itemHolder.IsCanPickUp) return;
        if (_player.IsFreeze || _player.IsFreezeMove) return;
        if (!_playerConditionController.CanPickUpOrDrop) return;
        if (_cooldownTimer > 0f) return;

        var item = _itemHolder.ComputedItem;
        if (!item) return;

        // Directions shorter than 0.1 fall back to the last move direction.
        if (lookDirection.sqrMagnitude < 0.01f)
            lookDirection = _lastMoveDirection;

        var itemMaxThrowRange = GetThrowRange();
        var startPos = (Vector2)item.itemSpriteTransform.position;
        Vector2 localDir;

        // In watching mode the lookDirection argument is ignored and the aim runs from the player
        // center to the cursor.
        if (_isLastWatching)
        {
            var mousePos = Define.MousePos;
            var playerCenter = _player.CenterPos;
            localDir = (mousePos - playerCenter).normalized * (itemMaxThrowRange * 0.8f);
        }
        else
            localDir = lookDirection.normalized * (itemMaxThrowRange * 0.8f);

        // Range is an ellipse: the horizontal part of the direction keeps full length and the
        // vertical part is scaled by YRatio. At 45 degrees YRatio is about 0.707, so with range 5
        // a horizontal throw of 4 stays 4, while a straight-up throw of 4 exceeds 3.54 and is cut
        // to 3.54.
        var scaleY = (localDir.normalized * new Vector2(1f, YRatio)).magnitude;
        if (localDir.magnitude >= itemMaxThrowRange * scaleY)
            localDir = localDir.normalized * (itemMaxThrowRange * scaleY);
        else if (localDir.magnitude < _player.PlayerStat.MinThrowRange)
            localDir = localDir.normalized * _player.PlayerStat.MinThrowRange;

        // The offset is applied from the item sprite position, not from the player center used for
        // the cursor direction.
        var targetPosition = startPos + localDir;

        _playerAnimation.ClientOnThrow();
        if (isLocalPlayer) TutorialActionTracker.MarkCompleted(TutorialAction.Throw);
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                                                       {
                                                           SoundEnum = SoundEnum.ThrowItem,
                                                           AudioType = AudioType.SFX,
                                                           Volume = 0.25f,
                                                           MinDistance = 0.2f,
                                                           MaxDistance = 8.0f,
                                                           IsRandomPitch = false,
                                                           Position = _player.CenterPos
                                                       });

        var quickPredictionUuid = _itemHolder.PredictThrowWithId(item, targetPosition);
        CmdThrow(targetPosition, item, quickPredictionUuid);
        _playerItemHolderController.AddThrowedItem(item);
        RemoveBeforeThrowedItemsAsync(item).Forget();
        // This cooldown also paces the repeated calls that Update makes while the gamepad Throw
        // button is held.
        _cooldownTimer = _player.PlayerStat.ThrowCoolTime.Value;
    }

    /// <summary>
    /// Throws toward a world point for AI-driven players, returning false when a gate fails and
    /// true once the throw is sent. Unlike QuickThrow it does not check isLocalPlayer or
    /// IsCanPickUp, and it aims at the full clamped distance rather than 80% of the range.
    /// </summary>
    public bool AIThrowToPosition(Vector2 worldTargetPosition)
    {
        if (!_itemHolder.IsHoldingItem) return false;
        if (_player.IsFreeze || _player.IsFreezeMove) return false;
        if (!_playerConditionController.CanPickUpOrDrop) return false;
        if (_cooldownTimer > 0f) return false;

        var item = _itemHolder.ComputedItem;
        if (!item) return false;

        var maxRange = GetThrowRange();
        var startPos = (Vector2)item.itemSpriteTransform.position;
        // Measured from the item sprite, then clamped to the elliptical maximum or pushed out to
        // the minimum range.
        var localDir = worldTargetPosition - startPos;

        var scaleY = (localDir.normalized * new Vector2(1f, YRatio)).magnitude;
        if (localDir.magnitude > maxRange * scaleY)
            localDir = localDir.normalized * (maxRange * scaleY);
        else if (localDir.magnitude < _player.PlayerStat.MinThrowRange)
            localDir = localDir.normalized * _player.PlayerStat.MinThrowRange;

        var targetPosition = startPos + localDir;

        _playerAnimation.ClientOnThrow();
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                                                       {
                                                           SoundEnum = SoundEnum.ThrowItem,
                                                           AudioType = AudioType.SFX,
                                                           Volume = 0.25f,
                                                           MinDistance = 0.2f,
                                                           MaxDistance = 8.0f,
                                                           IsRandomPitch = false,
                                                           Position = _player.CenterPos
                                                       });

        var aiPredictionUuid = _itemHolder.PredictThrowWithId(item, targetPosition);
        CmdThrow(targetPosition, item, aiPredictionUuid);
        _playerItemHolderController.AddThrowedItem(item);
        RemoveBeforeThrowedItemsAsync(item).Forget();
        _cooldownTimer = _player.PlayerStat.ThrowCoolTime.Value;
        return true;
    }

    public event Action<bool> OnThrowEvent;

    /// <summary>
    /// Clears charging and, for the local player, the preview and the throw guides when this player
    /// dies.
    /// </summary>
    private void OnClientDead(AttackEvent attackevent)
    {
        IsCharging = false;
        if (isLocalPlayer)
        {
            _throwPreview.DeleteAllSpots();
            ControlGuide.RemoveGuide(Controls.Instance.Player.Attack, ThrowCancelGuideKey);
            ControlGuide.RemoveGuide(Controls.Instance.Player.ThrowCharge, ThrowGuideKey);
            ControlGuide.RemoveGuide(Controls.Instance.Player.ThrowCharge, ThrowGuideKey);
            ControlGuide.RemoveGuide(Controls.Instance.Player.Throw, GamepadThrowGuideKey);
        }
    }

    /// <summary>
    /// Undoes a rejected throw on the local client. It drops charging, zeroes the cooldown so a new
    /// throw can start at once, re-enables pickup, stops the charge loop and preview, and restores
    /// guides if an item is still held.
    /// </summary>
    public void OnThrowRollback()
    {
        if (!isLocalPlayer) return;
        IsCharging = false;
        _cooldownTimer = 0f;
        _itemHolder.IsCanPickUp = true;
        EndThrow(_throwCancelTokenSource);
        // OnThrowButtonDownAsync creates a new source before the next charge uses it.
        _throwCancelTokenSource = null;
        _playerAnimation.ClientThrowChargeStop();
        ControlGuide.RemoveGuide(Controls.Instance.Player.Attack, ThrowCancelGuideKey);
        if (_itemHolder.ComputedItem)
        {
            ControlGuide.AddGuide(Controls.Instance.Player.ThrowCharge, ThrowGuideKey);
            ControlGuide.AddGuide(Controls.Instance.Player.Throw, GamepadThrowGuideKey);
        }
    }

    /// <summary>
    /// Runs on the server when called from the owning client, matching the client-side charge stop.
    /// </summary>
    [Command]
    private void OnThrowChargeStop()
    {
        _playerAnimation.ServerThrowChargeStop();
        _itemHolder.IsCanPickUp = true;
        IsCharging = false;
    }

    public void StartAnimationCharge()
    {
        _itemHolder.ComputedItem?.StartAnimationCharge();
    }

    public void StopAnimationCharge()
    {
        _itemHolder.ComputedItem?.StopAnimationCharge();
    }

    /// <summary>
    /// Server-side throw; does nothing if the item is missing or is no longer the holder's computed
    /// item, so a stale request has no effect.
    /// </summary>
    private void OnThrow(Vector3 targetPosition, Item item)
    {
        if (!item) return;
        if (_itemHolder.ComputedItem != item) return;
        item.ThrowTo(targetPosition);
        _playerAnimation.ServerThrowChargeStop();
    }

    /// <summary>
    /// Same check as the overload above, but forwards the client's prediction id to ThrowTo.
    /// </summary>
    private void OnThrow(Vector3 targetPosition, Item item, NetworkUuid predictionId)
    {
        if (!item) return;
        if (_itemHolder.ComputedItem != item) return;
        item.ThrowTo(targetPosition, predictionId);
        _playerAnimation.ServerThrowChargeStop();
    }

    /// <summary>
    /// Keeps the item in the holder controller's thrown list for up to 0.5 seconds. Landing earlier
    /// removes it through the grounded handler, and the handler is detached when the wait ends.
    /// </summary>
    private async UniTask RemoveBeforeThrowedItemsAsync(Item item)
    {
        item.OnGroundedEvent += OnItemOnGroundedEvent;
        await UniTask.WaitForSeconds(0.5f);
        _playerItemHolderController.RemoveThrowedItems(item);
        item.OnGroundedEvent -= OnItemOnGroundedEvent;
    }

    private void OnItemOnGroundedEvent(object sender, ItemEventArgs e)
    {
        _playerItemHolderController.RemoveThrowedItems(e.Item);
    }

    /// <summary>
    /// Counts the cooldown down by frame time. With a gamepad, holding Throw without the charge
    /// button retries QuickThrow every frame, limited by the cooldown and the other gates.
    /// </summary>
    private void Update()
    {
        if (_cooldownTimer > 0f)
            _cooldownTimer -= Time.deltaTime;
        if (InputManager.InputType.CurrentValue != InputType.Gamepad) return;
        if (!Controls.Instance.Player.Throw.IsPressed()) return;
        if (_isThrowChargePressed) return;
        QuickThrow(_isLastWatching ? _player.Watching.direction : _lastMoveDirection);
    }

    [SerializeField] private float _floorAngle = 45f;
    /// <summary>
    /// Vertical range scale for the tilted floor, the absolute cosine of the angle: about 0.707 at
    /// the default 45 degrees.
    /// </summary>
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    /// <summary>
    /// Starts a charge. After the gates it sets the cooldown at once, replaces the click token
    /// source and waits until the holder has an item before running the charge loop. With keyboard
    /// and mouse this lets a press come before an item is held; with a gamepad a press without an
    /// item is rejected.
    /// </summary>
    private void ThrowButtonDown()
    {
        if (!isLocalPlayer) return;
        if (IsCharging) return;
        if (!_itemHolder.IsCanPickUp) return;
        if (_player.IsFreeze || _player.IsFreezeMove) return;
        if (!_playerConditionController.CanPickUpOrDrop) return;
        if (_cooldownTimer > 0) return;
        if (!_itemHolder.ComputedItem && InputManager.InputType.CurrentValue == InputType.Gamepad) return;

        // IsCharging is raised here only if an item is already held, so an empty-handed keyboard
        // press does not trip the IsCharging gate for later presses.
        if (_itemHolder.ComputedItem)
            IsCharging = true;

        _cooldownTimer = _player.PlayerStat.ThrowCoolTime.Value;

        _throwClickTokenSource?.Cancel();
        _throwClickTokenSource = new CancellationTokenSource();
        WaitUntilHoldingItem().Forget();

        async UniTask WaitUntilHoldingItem()
        {
            try
            {
                // Cancelled through _throwClickTokenSource if the button or stick is released
                // before an item appears; the charge loop itself runs only on the destroy token.
                await UniTask.WaitUntil(() => _itemHolder.ComputedItem,
                                        PlayerLoopTiming.Update,
                                        _throwClickTokenSource.Token);

                await OnThrowButtonDownAsync(this.destroyCancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation of the wait or of the loop, including destruction of this object,
                // lands here and clears the charge flag.
                IsCharging = false;
            }
        }
    }


    /// <summary>
    /// Abandons a charge without throwing. It stops the item's throw state, sends the charge stop
    /// to the server, removes the preview and cancel guide, restores the charge guide if an item is
    /// still held and resets the camera offset.
    /// </summary>
    private void CancelThrow(Item item, CancellationTokenSource tokenSource)
    {
        var framingTransposer = Define.CinemachineCamera.GetCinemachineComponent<CinemachinePositionComposer>();
        OnThrowEvent?.Invoke(false);
        EndThrow(tokenSource);
        _itemHolder.IsCanPickUp = true;
        IsCharging = false;
        item.StopThrow();
        OnThrowChargeStop();
        if (isLocalPlayer)
            _playerAnimation.ClientThrowChargeStop();
        _isLastWatching = true;
        if (isLocalPlayer)
        {
            ControlGuide.RemoveGuide(Controls.Instance.Player.Attack, ThrowCancelGuideKey);
            if (_itemHolder.ComputedItem)
                ControlGuide.AddGuide(Controls.Instance.Player.ThrowCharge, ThrowGuideKey);
        }

        if (framingTransposer && _player.PlayerController.PlayerType != PlayerType.AI)
            framingTransposer.TargetOffset = new Vector3(0, 0.6f, 0);
    }

    /// <summary>
    /// Disables pickup for the charge. On the server, if HoldingItem is not yet the target, it
    /// first waits up to one second of unscaled time for that or for the computed item to clear. A
    /// timeout still disables pickup, while cancelling the charge leaves pickup unchanged.
    /// </summary>
    private async UniTaskVoid DisableCanPickUpDelayed(Item targetItem, CancellationToken token)
    {
        if (targetItem == null) return;

        if (NetworkServer.active && _itemHolder.HoldingItem != targetItem)
        {
            try
            {
                await UniTask.WaitUntil(() => _itemHolder.HoldingItem == targetItem ||
                                              _itemHolder.ComputedItem == null,
                                        PlayerLoopTiming.Update, token)
                             .Timeout(TimeSpan.FromSeconds(1), DelayType.UnscaledDeltaTime);
            }
            catch (OperationCanceledException) { return; }
            catch (TimeoutException) {}
        }

        if (token.IsCancellationRequested) return;
        _itemHolder.IsCanPickUp = false;
    }

    private async UniTask OnThrowButtonDownAsync(CancellationToken cancellationToken)
    {
        OnThrowEvent?.Invoke(true);
        // Ends any earlier charge loop before this one takes over the shared token source.
        _throwCancelTokenSource?.Cancel();
        _throwCancelTokenSource = new CancellationTokenSource();

        var framingTransposer = Define.CinemachineCamera.GetCinemachineComponent<CinemachinePositionComposer>();
        var item = _itemHolder.ComputedItem;
        var itemMaxThrowRange = GetThrowRange();

        IsCharging = true;
        DisableCanPickUpDelayed(item, _throwCancelTokenSource.Token).Forget();
        _player.Attack.OnAttackButtonUp();
        if (isLocalPlayer)
        {
            ControlGuide.RemoveGuide(Controls.Instance.Player.ThrowCharge, ThrowGuideKey);
            ControlGuide.RemoveGuide(Controls.Instance.Player.Throw, GamepadThrowGuideKey);
        }

        CmdChargeStart();
        if (isLocalPlayer)
            _playerAnimation.ClientSetThrowChargeSpeed();
        item.StartThrow();
        item.StartAnimationCharge();
        if (isLocalPlayer && InputManager.InputType.CurrentValue == InputType.KeyboardAndMouse)
            ControlGuide.AddGuide(Controls.Instance.Player.Attack, ThrowCancelGuideKey);

        var loop = UniTaskAsyncEnumerable.EveryUpdate(PlayerLoopTiming.Update)
                                         .WithCancellation(cancellationToken);
        // The first preview clamps the cursor offset from the item to a circle of full range;
        // later frames use the elliptical clamp around the player center instead.
        var mousePos = Define.MousePos;
        var projectileLaunchPosition = (Vector2)item.itemSpriteTransform.position;
        Direction = mousePos - projectileLaunchPosition;
        if (Direction.magnitude > itemMaxThrowRange)
            Direction = Direction.normalized * itemMaxThrowRange;
        else if (Direction.magnitude < _player.PlayerStat.MinThrowRange)
            Direction = Direction.normalized * _player.PlayerStat.MinThrowRange;
        var targetPosition = projectileLaunchPosition + Direction;

        // Preview width is 0.3 times the throw length, so a 5-unit throw draws 1.5 wide.
        var lineWidth = Direction.magnitude * 0.3f;

        _throwPreview.DrawPreview(projectileLaunchPosition, targetPosition, lineWidth, 10);

        // Latched for the whole charge so that a later release of the stick or button can be told
        // apart from never having pressed it.
        bool stickEverActive = _isGamepadStickActive;
        bool buttonWasPressed = _isThrowChargePressed;

        await foreach (var _ in loop)
        {
            var rawGamepadInput = Controls.Instance.Player.GamepadThrow.ReadValue<Vector2>();
            var isStickActive = rawGamepadInput.sqrMagnitude >= 0.0025f;

            if (isStickActive) stickEverActive = true;
            if (_isThrowChargePressed) buttonWasPressed = true;

            var shouldCancel = Controls.Instance.Player.Attack.WasPressedThisFrame()
                               || _player.IsFreeze || _player.IsFreezeMove
                               || _playerConditionController.CancelThrow
                               || _throwCancelTokenSource.Token.IsCancellationRequested;

            // With a gamepad, letting the stick return to center after it was pushed cancels
            // instead of throwing.
            var gamepadStickReleased = stickEverActive
                                       && !isStickActive
                                       && InputManager.InputType.CurrentValue == InputType.Gamepad;

            // Also cancels if the item was destroyed or the holder's current item changed.
            if (shouldCancel || gamepadStickReleased
                             || item == null || _itemHolder.ComputedItem != item)
            {
                CancelThrow(item, _throwCancelTokenSource);
                break;
            }

            var gamepadConfirmed = InputManager.InputType.CurrentValue == InputType.Gamepad
                                   && Controls.Instance.Player.Throw.WasPressedThisFrame();
            // Keyboard and mouse confirm on release: the button must have been seen held and now
            // be up.
            var keyboardConfirmed = InputManager.InputType.CurrentValue != InputType.Gamepad
                                    && buttonWasPressed && !_isThrowChargePressed;

            if (gamepadConfirmed || keyboardConfirmed)
            {
                // Throws at the target from the previous frame, which is the one the preview
                // currently shows.
                ConfirmThrow(item, targetPosition);
                break;
            }


            if (framingTransposer && _player.PlayerController.PlayerType != PlayerType.AI)
            {
                // The camera leads only on long throws: the threshold is 4 units horizontally and
                // 2.5 straight up or down. The offset eases toward a fifth of the direction plus a
                // height of 0.6, at a rate of 4 per second.
                var angleDot = Mathf.Abs(Vector2.Dot(Direction.normalized, Vector2.up));
                if (Direction.magnitude >= 4f - angleDot * 1.5f)
                    framingTransposer.TargetOffset = Vector3.Lerp(framingTransposer.TargetOffset,
                                                                  new Vector3(Direction.x, Direction.y, 0) * 0.2f + new Vector3(0, 0.6f, 0),
                                                                  4f * Time.deltaTime);
                else
                    framingTransposer.TargetOffset = Vector3.zero;
            }

            mousePos = Define.MousePos;
            var playerCenter = _player.CenterPos;
            var localCursorDir = mousePos - playerCenter;
            var distance = localCursorDir.magnitude;

            // The cursor offset is clamped around the player center, then Direction is taken from
            // the item sprite so the preview starts at the item.
            var yRatio = (localCursorDir.normalized * new Vector2(1f, YRatio)).magnitude;

            if (distance > itemMaxThrowRange * yRatio)
                localCursorDir = localCursorDir.normalized * itemMaxThrowRange * yRatio;
            else if (distance < _player.PlayerStat.MinThrowRange)
                localCursorDir = localCursorDir.normalized * _player.PlayerStat.MinThrowRange;

            var clampedWorldPos = playerCenter + localCursorDir;

            projectileLaunchPosition = (Vector2)item.itemSpriteTransform.position;
            Direction = clampedWorldPos - projectileLaunchPosition;
            targetPosition = projectileLaunchPosition + Direction;

            lineWidth = Direction.magnitude * 0.3f;
            _throwPreview.DrawPreview(projectileLaunchPosition, targetPosition, lineWidth, 10);
        }

        IsCharging = false;
    }

    /// <summary>
    /// Heavier items shorten the range linearly, and with no item the stat range is returned
    /// unchanged; stat 8 and weight 0.4 give 8 - 2.2 = 5.8.
    /// </summary>
    public float GetThrowRange()
    {
        if (_itemHolder.ComputedItem == null) return _player.PlayerStat.MaxThrowRange.Value;
        return maxThrowModifier * _itemHolder.ComputedItem.weight + _player.PlayerStat.MaxThrowRange.Value;
    }

    [Command]
    private void CmdChargeStart()
    {
        _playerAnimation.ServerSetThrowChargeSpeed();
    }

    /// <summary>
    /// Shared teardown used by confirm, cancel and rollback.
    /// </summary>
    private void EndThrow(CancellationTokenSource cancellationTokenSource)
    {
        cancellationTokenSource?.Cancel();
        _throwPreview.DeleteAllSpots();
        if (isLocalPlayer)
            ControlGuide.RemoveGuide(Controls.Instance.Player.Attack, ThrowCancelGuideKey);
    }

    /// <summary>
    /// Throws on the server; only when this object is the local player there and still holds an
    /// item does it broadcast the throw and refresh the guide.
    /// </summary>
    [Command]
    public void CmdThrow(Vector2 targetPos, Item item)
    {
        OnThrow(targetPos, item);
        if (!isLocalPlayer || !_itemHolder.IsHoldingItem) return;
        // UI 가이드도 같이 갱신
        RpcThrow();
        RpcUpdateThrowGuide();
    }

    /// <summary>
    /// Refreshes the charge guide on the owning client by removing and re-adding it, skipped while
    /// charging or empty-handed.
    /// </summary>
    [ClientRpc]
    private void RpcUpdateThrowGuide()
    {
        if (!isLocalPlayer ||
            !_itemHolder.IsHoldingItem ||
            IsCharging) return;
        ControlGuide.RemoveGuide(Controls.Instance.Player.ThrowCharge, ThrowGuideKey);
        ControlGuide.AddGuide(Controls.Instance.Player.ThrowCharge, ThrowGuideKey);
    }

    /// <summary>
    /// Variant used by every throw path here: throws on the server, broadcasts RpcThrow and
    /// refreshes the guide only if the holder still has a computed item.
    /// </summary>
    [Command]
    public void CmdThrow(Vector2 targetPos, Item item, NetworkUuid predictionId)
    {
        OnThrow(targetPos, item, predictionId);
        RpcThrow();
        if (!_itemHolder.ComputedItem) return;
        RpcUpdateThrowGuide();
    }

    [ClientRpc]
    private void RpcThrow()
    {
        // Only other clients play the animation and sound here, because each throw path here plays
        // them locally before sending the command.
        if (!isOwned)
        {
            _playerAnimation.ClientOnThrow();
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                                                           {
                                                               SoundEnum = SoundEnum.ThrowItem,
                                                               AudioType = AudioType.SFX,
                                                               Volume = 0.25f,
                                                               MinDistance = 0.2f,
                                                               MaxDistance = 8.0f,
                                                               IsRandomPitch = false,
                                                               Position = _player.CenterPos
                                                           });
        }

        UpdateGuide();
    }

    #region Guide

    /// <summary>
    /// Removes and then re-adds, so the charge guide shows once, and only while an item is held and
    /// no charge is running.
    /// </summary>
    private void UpdateGuide()
    {
        if (!isLocalPlayer) return;
        ControlGuide.RemoveGuide(Controls.Instance.Player.ThrowCharge, ThrowGuideKey);
        if (_itemHolder.ComputedItem && !IsCharging)
            ControlGuide.AddGuide(Controls.Instance.Player.ThrowCharge, ThrowGuideKey);
    }

    #endregion
}
