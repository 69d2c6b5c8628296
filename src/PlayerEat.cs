/*
 * Drives a player's eat action over the network: it starts an eat on a key press, runs the eat
 * animation, camera zoom and sounds, and then either finishes the eat or cancels it. A press goes
 * through the guard checks in Update or OnEatKeyDown and then into AsyncEat. AsyncEat owns one
 * cancellation token source, and while that source is live no new eat can start. It waits for
 * either the held item to change, which cancels the eat, or the animation's eat event, which
 * completes it. CancelEat and the completion branch both reset IsEating and IsCanPickUp. The
 * Cmd/Rpc pairs send sounds and the eat-hand visibility through the server so that every client
 * sees them.
 */
using Cysharp.Threading.Tasks;

using Data.Items;

using Mirror;

using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.Rendering;

[DisallowMultipleComponent]
public class PlayerEat : NetworkBehaviour, IPoolable, IPlayerInput
{
    /// <summary>
    /// Stage labels for an eat. Nothing in this class reads them; the camera curve stages come from
    /// the animation's EatProgress value instead.
    /// </summary>
    public enum EatProgressType
    {
        None = 0,
        Start = 1,
        Bite = 2,
        End = 3,
    }

    /// <summary>
    /// Base eat duration in seconds. AsyncEat divides it by the item's EatSpeed, so a speed of 2
    /// gives 1.5 seconds.
    /// </summary>
    public const float AnimationTime = 3f;

    public const float FastAnimationTime = 0.6f;

    public const float EatStartAnimationTime = 0.25f;

    public const float EatEndAnimationTime = 0.6f;

    public const float EatBiteAnimationTime = 0.25f;

    private static readonly int IsHaveTrait = Shader.PropertyToID("_IsHaveTrait");
    private static readonly int IsNotPlayerFade = Shader.PropertyToID("_IsNotPlayerFade");

    [SerializeField]
    private SpriteRenderer eatHandSpriteRenderer;

    private System.Threading.CancellationTokenSource _eatCancellationTokenSource;

    private ItemHolder _itemHolder;

    private SoundObject _munchSoundObj;

    private Player _player;

    private PlayerAnimation _playerAnimation;

    private PlayerConditionController _playerConditionController;

    private SoundObject _yuckSoundObj;

    private bool _eatButtonPressed;

    public List<EatHandStateBehavior> EatHandStateBehaviors;

    public bool IsActive;

    /// <summary>
    /// Bite count at full duration: floor((3 - 0.25 - 0.6) / 0.25) = floor(8.6) = 8. GetCurveValue
    /// divides by this to scale the camera effect.
    /// </summary>
    public int MaxEatBiteCount => Mathf.FloorToInt((AnimationTime - EatStartAnimationTime - EatEndAnimationTime) / EatBiteAnimationTime);

    /// <summary>
    /// A player EatSpeed stat of 100 or more makes every eat a fast eat, whatever the item's own
    /// speed.
    /// </summary>
    public bool IsCanEatImmediately => _player.PlayerStat.EatSpeed.Value >= 100f;

    public bool IsEating { get; internal set; }

    public Dictionary<string, GameObject> EattenItem { get; } = new();

    /// <summary>
    /// Safe to call before the list is assigned; a null list is skipped.
    /// </summary>
    public void ResetEatHandStateBehaviors()
    {
        if (EatHandStateBehaviors == null)
        {
            return;
        }

        foreach (EatHandStateBehavior eatHandStateBehavior in EatHandStateBehaviors)
        {
            eatHandStateBehavior.ResetAnimation();
        }
    }

    private void Awake()
    {
        _player = GetComponent<Player>();
        _itemHolder = GetComponent<ItemHolder>();
        _playerAnimation = GetComponent<PlayerAnimation>();
        _playerConditionController = GetComponent<PlayerConditionController>();

        // Keeps the eat-hand sprite matched to the held item from the start, even before any eat
        // begins.
        _player.ItemHolder.OnHoldItemChangedEvent += OnHoldItemChanged;
    }

    /// <summary>
    /// Only the local player polls input. Each guard stops the press from being counted, including
    /// while an item pickup is still predicted but differs from the held item.
    /// </summary>
    private void Update()
    {
        if (!_player.isLocalPlayer)
        {
            return;
        }

        if (!_playerConditionController.IsCanPredictEat)
        {
            return;
        }

        if (_itemHolder.HoldingItem == null)
        {
            return;
        }

        if (_itemHolder.PredictedItem != null && _itemHolder.HoldingItem != _itemHolder.PredictedItem)
        {
            return;
        }

        if (!_itemHolder.HoldingItem.IsEatable)
        {
            return;
        }

        if (IsEating)
        {
            return;
        }

        // Edge detection: holding the button starts at most one eat. CancelEat clears the flag, so
        // a button still held after a cancel starts a new eat on the next frame where the guards
        // pass.
        if (Controls.Instance.Player.Eat.IsPressed())
        {
            if (!_eatButtonPressed)
            {
                _eatButtonPressed = true;
                TryStartEat();
            }
        }
        else
        {
            _eatButtonPressed = false;
        }
    }

    private void TryStartEat()
    {
        // A non-null source whose token is not cancelled means an eat is still running. AsyncEat
        // cancels its token on completion, which lets the next eat start.
        if (_eatCancellationTokenSource is { Token.IsCancellationRequested: false })
        {
            return;
        }

        if (!_playerConditionController.CanEat)
        {
            return;
        }

        if (_player.IsDead)
        {
            return;
        }

        Item item = _itemHolder.HoldingItem;

        if (item == null)
        {
            return;
        }

        if (!item.IsEatable)
        {
            return;
        }

        _itemHolder.IsCanPickUp = false;

        _itemHolder.OnStartEat();

        // The instant-eat sound plays only on the fast path. The same test decides isFastEat in
        // AsyncEat.
        if (item.Data.Interaction.EatSpeed >= 100f || IsCanEatImmediately)
        {
            CmdPlayEatImmediatelySound();
        }

        AsyncEat(item).Forget();
    }

    private void OnHoldItemChanged(object sender, HoldItemChangedEventArgs e)
    {
        if (e.Item == null)
        {
            eatHandSpriteRenderer.sprite = null;
            return;
        }

        // A blank icon path gives a null sprite instead of reading Icon.Value.
        var sprite = string.IsNullOrWhiteSpace(e.Item.Data.Icon.Path) ? null : e.Item.Data.Icon.Value;
        eatHandSpriteRenderer.sprite = sprite;
    }

    public void ChangeEatSprite(Sprite sprite)
    {
        eatHandSpriteRenderer.sprite = sprite;
    }

    private void OnDestroy()
    {
        // Cancelling stops the AsyncEat and EatCameraEffect loops. Both sounds are stopped so they
        // do not keep playing after the object is gone.
        _eatCancellationTokenSource?.Cancel();
        if (_yuckSoundObj != null)
        {
            _yuckSoundObj.StopSound();
        }

        if (_munchSoundObj != null)
        {
            _munchSoundObj.StopSound();
        }
    }

    public void OnInput(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        if (!_player.isLocalPlayer)
        {
            return;
        }

        try
        {
            // The canceled phase fires when the eat input is released, so letting go cancels the
            // eat when the condition controller allows it. Exceptions are logged so they do not
            // escape the input callback.
            if (context is { canceled: true } && _playerConditionController.CanCancelEat)
            {
                CancelEat(_itemHolder.HoldingItem);
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    public void OnSpawned()
    {
    }

    public void OnDespawned()
    {
        // Hides the eat hand so a pooled instance does not show a leftover sprite when it is
        // reused.
        eatHandSpriteRenderer.gameObject.SetActive(false);
    }

    /// <summary>
    /// Runs the same guard and start sequence as TryStartEat without the Update edge detection, for
    /// callers that report the key press directly.
    /// </summary>
    public async void OnEatKeyDown()
    {
        if (_eatCancellationTokenSource is { Token.IsCancellationRequested: false })
        {
            return;
        }

        if (!_playerConditionController.CanEat)
        {
            return;
        }

        if (_player.IsDead)
        {
            return;
        }

        Item item = _itemHolder.HoldingItem;

        if (item == null)
        {
            return;
        }

        if (!item.IsEatable)
        {
            return;
        }

        _itemHolder.IsCanPickUp = false;

        _itemHolder.OnStartEat();

        if (item.Data.Interaction.EatSpeed >= 100f || IsCanEatImmediately)
        {
            CmdPlayEatImmediatelySound();
        }

        AsyncEat(item).Forget();
    }


    public override void OnStartClient()
    {
        base.OnStartClient();
        // A joining client does not know the current eat-hand state, so it asks the server and the
        // server answers that client only.
        CmdRequestActive2();
    }

    /// <summary>
    /// requiresAuthority is false so that any client, not only the owner, can ask. Mirror fills in
    /// sender on the server with the caller's connection.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdRequestActive2(NetworkConnectionToClient sender = null)
    {
        SyncData syncData = new SyncData
        {
            EatHandSpriteRendererActive = eatHandSpriteRenderer.gameObject.activeSelf
        };
        TargetSyncActive(sender, syncData);
    }

    [TargetRpc]
    private void TargetSyncActive(NetworkConnectionToClient target, SyncData syncData)
    {
        // Applies the server's activeSelf value so late joiners show or hide the eat hand as
        // everyone else does.
        eatHandSpriteRenderer.gameObject.SetActive(syncData.EatHandSpriteRendererActive);
    }

    private struct SyncData
    {
        public bool EatHandSpriteRendererActive;
    }

    
    
    
    /// <summary>
    /// The start, bite and end curves shape camera zoom during each stage of a normal eat; the fast
    /// curve covers the whole fast eat.
    /// </summary>
    [SerializeField]
    private AnimationCurve _eatStartCameraCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    [SerializeField]
    private AnimationCurve _eatBiteCameraCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    [SerializeField]
    private AnimationCurve _eatEndCameraCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    [SerializeField]
    private AnimationCurve _fastEatCameraCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    
    /// <summary>
    /// Runs every frame until the eat token is cancelled. It removes this component's previous
    /// calculator before adding a new one, so only one zoom contribution from this source is active
    /// at a time. The value is negated, so a larger eat progress lowers EatSizeValue.
    /// </summary>
    private async UniTask EatCameraEffect(bool isFastEat = false)
    {
        while (!_eatCancellationTokenSource.Token.IsCancellationRequested)
        {
            var eatProgress = _playerAnimation.EatProgress;
            eatProgress = GetCurveValue(eatProgress, isFastEat);

            if (Define.CinemachineCamera != null)
            {
                Define.CinemachineCamera.EatSizeValue.RemoveCalculatorFromSource(this);
                Define.CinemachineCamera.EatSizeValue.AddCalculator(new LocalCalculatedValue.Calculator(this, eatProgress * -1,
                    CalculateTypeEnum.Add, CalculatorOrderType.Direct));
            }

            await UniTask.Yield(_eatCancellationTokenSource.Token);
        }
    }

    /// <summary>
    /// Whole part of eatProgress picks the stage (below 1 start, below 2 bite, else end) and the
    /// fraction is the curve input. With a linear bite curve and EatCount 2, progress 1.5 gives 0.5
    /// * (2 / 8) = 0.125, so shorter eats get a weaker zoom.
    /// </summary>
    private float GetCurveValue(float eatProgress, bool isFastEat = false)
    {
        if (isFastEat)
        {
            return _fastEatCameraCurve.Evaluate(eatProgress);
        }

        var valueScale = (float)EatCount / MaxEatBiteCount;
        float biteProgress;
        if (eatProgress < 1f)
        {
            biteProgress = _eatStartCameraCurve.Evaluate(eatProgress % 1f);
        }
        else if (eatProgress < 2f)
        {
            biteProgress = _eatBiteCameraCurve.Evaluate(eatProgress % 1f);
        }
        else
        {
            biteProgress = _eatEndCameraCurve.Evaluate(eatProgress % 1f);
        }

        return biteProgress * valueScale;
    }

    /// <summary>
    /// Stored on PlayerAnimation, so the value AsyncEat writes is the same one GetCurveValue reads.
    /// </summary>
    private int EatCount
    {
        get => _playerAnimation.EatBiteCount;
        set => _playerAnimation.SetBiteCount(value);
    }

    private async UniTask AsyncEat(Item item)
    {
        // Any earlier eat is cancelled first. The new source is linked to
        // destroyCancellationToken, so destroying the component also ends this eat.
        _eatCancellationTokenSource?.Cancel();
        _eatCancellationTokenSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(this.destroyCancellationToken);

        IsEating = true;

        // Waits one frame after IsEating is set, under the new token, before reading speeds and
        // starting the animation.
        await UniTask.Yield(_eatCancellationTokenSource.Token);

        var isFastEat = item.Data.Interaction.EatSpeed >= 100f || IsCanEatImmediately;

        var eatSpeed = _player.PlayerStat.EatSpeed.Value;
        // Duration comes from the item's speed and the stage counts follow from it. Speed 1 gives
        // 3s and 8 bites, speed 2 gives 1.5s and floor(0.65 / 0.25) = 2 bites, and speed 4 gives
        // 0.75s with a negative bite phase, which is clamped to 0 bites.
        var animationDuration = AnimationTime / item.Data.Interaction.EatSpeed;
        var bitePhaseDuration = animationDuration - EatStartAnimationTime - EatEndAnimationTime;
        EatCount = bitePhaseDuration <= 0 ? 0 : Mathf.FloorToInt(bitePhaseDuration / EatBiteAnimationTime);

        // Only the local player's camera zooms; remote copies still animate.
        if (_player.isLocalPlayer)
        {
            EatCameraEffect(isFastEat).Forget();
        }

        _playerAnimation.SetFastEat(isFastEat);

        _playerAnimation.SetEatSpeed(eatSpeed);
        _playerAnimation.OnEat();

        item.CmdStartEat(_itemHolder);

        _player.Attack.OnAttackButtonUp();

        var isAnimationEat = false;
        var isAnimationCompleted = false;

        // Flags set by one-shot animation events; the waits below poll them each frame.
        _playerAnimation.OnEatEventOnce += () => { isAnimationEat = true; };
        _playerAnimation.OnEatEndEventOnce += () => { isAnimationCompleted = true; };
        // Index 0 means the held item changed mid-eat, and index 1 means the animation reached its
        // eat moment.
        var result = await UniTask.WhenAny(
            UniTask.WaitUntil(() => item != _itemHolder.HoldingItem, cancellationToken: _eatCancellationTokenSource.Token),
            UniTask.WaitUntil(() => isAnimationEat, cancellationToken: _eatCancellationTokenSource.Token));

        // A cancel here means CancelEat or destruction already ended this eat, and that path does
        // its own cleanup.
        if (_eatCancellationTokenSource.Token.IsCancellationRequested)
        {
            return;
        }

        switch (result)
        {
            // Cancels only when the condition controller allows it; otherwise the method returns
            // with IsEating still true.
            case 2:
            {
                if (!_playerConditionController.CanCancelEat)
                {
                    return;
                }

                CancelEat(item);
            }
                break;
            case 0:
            {
                CancelEat(item);
            }
                break;
            case 1:
            {
                // The item is consumed at the animation's eat event, not when the animation ends.
                _itemHolder.Eat();
                // Waits for the end event, but no longer than 5.75 seconds, so a missing event
                // does not leave the player stuck eating.
                await UniTask.WaitUntil(() => isAnimationCompleted, cancellationToken: _eatCancellationTokenSource.Token).TimeoutWithoutException(TimeSpan.FromSeconds(5.75));
                _playerAnimation.OnCancelEat();
                IsEating = false;
                // Cancelling here stops EatCameraEffect and marks the token source finished, so
                // the next press passes the guard in TryStartEat.
                _eatCancellationTokenSource.Cancel();

                _itemHolder.IsCanPickUp = true;

                if (_player.isLocalPlayer && Define.CinemachineCamera != null)
                {
                    Define.CinemachineCamera.EatSizeValue.RemoveCalculatorFromSource(this, 0.2f);
                }
            }
                break;
        }
    }

    public void ForceCancelEat()
    {
        // connectionToClient is the server's view of the owner, so the cancel runs on that
        // player's own client, where CancelEat's local-player check passes.
        var conn = _player.connectionToClient;
        TargetForceCancelEat(conn);
    }

    [TargetRpc]
    public void TargetForceCancelEat(NetworkConnection target)
    {
        // Does nothing when no eat is running; CancelEat repeats the IsEating check.
        if (IsEating)
        {
            CancelEat(_itemHolder.HoldingItem);
        }
    }

    public void CancelEat(Item item)
    {
        // Only the local player, or an AI player on the server, may cancel. Other copies return,
        // so cancel commands go out once per eat.
        if (!_player.isLocalPlayer)
        {
            if (!_player.IsAI)
            {
                return;
            }

            if (!NetworkServer.active)
            {
                return;
            }
        }

        if (!IsEating)
        {
            return;
        }

        // Cleared so a button still held counts as a fresh press in Update.
        _eatButtonPressed = false;

        _playerAnimation.OnCancelEat();

        if (Define.CinemachineCamera != null)
        {
            Define.CinemachineCamera.EatSizeValue.RemoveCalculatorFromSource(this, 0.2f);
        }

        // The munch sound is stopped on every client and the yuck sound plays in its place.
        CmdStopMunchSound();
        CmdPlayYuckSound();

        if (item != null)
        {
            // A null item, for example when the held item already changed, skips only the
            // item-side cancel command; the holder and local state are still reset.
            item.CmdCancelEat(_itemHolder);
        }

        _itemHolder.OnCancelEat();

        // Cancels the running AsyncEat and camera loop, and lets a new eat pass the token guard.
        _eatCancellationTokenSource?.Cancel();
        IsEating = false;
        _itemHolder.IsCanPickUp = true;
    }

    [Command(requiresAuthority = false)]
    private void CmdPlayMunchSound()
    {
        RpcPlayMunchSound();
    }

    [Command(requiresAuthority = false)]
    private void CmdPlayEatImmediatelySound()
    {
        RpcPlayEatImmediatelySound();
    }

    [ClientRpc]
    private void RpcPlayMunchSound()
    {
        _munchSoundObj = SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Munch,
            Position = this.transform.position,
            Volume = 1.0f,
            MinDistance = 3.0f,
            Pitch = 2.0f,
            IsRandomPitch = false,
        });
    }

    [ClientRpc]
    private void RpcPlayEatImmediatelySound()
    {
        // Stored in the same field as the munch sound, so RpcStopMunchSound also stops this sound.
        _munchSoundObj = SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.potion_drink,
            Position = this.transform.position,
            Volume = 1.0f,
            MinDistance = 3.0f,
        });
    }

    [Command(requiresAuthority = false)]
    private void CmdStopMunchSound()
    {
        RpcStopMunchSound();
    }

    [ClientRpc]
    private void RpcStopMunchSound()
    {
        // Each client stops only the sound it last stored.
        if (_munchSoundObj != null)
        {
            _munchSoundObj.StopSound();
        }
    }

    [Command(requiresAuthority = false)]
    private void CmdPlayYuckSound()
    {
        RpcPlayYuckSound();
    }

    [ClientRpc]
    private void RpcPlayYuckSound()
    {
        _yuckSoundObj = SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Yuck,
            Position = this.transform.position,
            Volume = 1.0f,
            MinDistance = 0.2f,
            MaxDistance = 8.0f,
            IsRandomPitch = false,
        });
    }


    /// <summary>
    /// Switches between showing the held item and the eat-hand sprite, and tells Attack about the
    /// change.
    /// </summary>
    public void ActiveEatHand(bool active)
    {
        IsActive = active;
        _player.Attack.OnEatHandActiveChanged(active);
        if (active)
        {
            ClientSetEatHand();
        }
        else
        {
            _itemHolder.HoldParent.gameObject.SetActive(true);
            DisableEatHand();
        }
    }

    /// <summary>
    /// Turns off the three grade keywords when present and enabled, so the next item shown in the
    /// hand does not keep them.
    /// </summary>
    public void DisableEatHand()
    {
        var keys = new[]
        {
            "_GRADELEGENDARY",
            "_GRADEMYTHIC",
            "_GRADEDARK"
        };
        foreach (var key in keys)
        {
            // FindKeyword gives an invalid keyword when the shader lacks it; isValid skips those.
            var keyword = eatHandSpriteRenderer.material.shader.keywordSpace.FindKeyword(key);
            if (keyword.isValid && eatHandSpriteRenderer.material.IsKeywordEnabled(keyword))
            {
                eatHandSpriteRenderer.material.SetKeyword(keyword, false);
            }
        }

        eatHandSpriteRenderer.gameObject.SetActive(false);
    }


    /// <summary>
    /// Requires a held item. The item model under HoldParent is hidden and its icon is drawn on the
    /// eat-hand renderer with the item's position, rotation and scale offsets.
    /// </summary>
    private void ClientSetEatHand()
    {
        if (_itemHolder.HoldingItem == null)
        {
            return;
        }

        _itemHolder.HoldParent.gameObject.SetActive(false);

        var item = _itemHolder.HoldingItem.Data;

        eatHandSpriteRenderer.material.SetFloat(IsHaveTrait, _itemHolder.HoldingItem.IsHaveTrait ? 1 : 0);
        eatHandSpriteRenderer.material.SetInt(IsNotPlayerFade, 1);

        if (!string.IsNullOrEmpty(item.Icon.Path))
        {
            eatHandSpriteRenderer.sprite = item.Icon;
        }

        eatHandSpriteRenderer.transform.SetLocalPositionAndRotation(item.SpritePositionOffset,
            Quaternion.Euler(new Vector3(transform.rotation.x, transform.rotation.y, item.SpriteRotateOffset)));
        eatHandSpriteRenderer.transform.localScale = new Vector3(item.SpriteScaleOffset, item.SpriteScaleOffset, 1f);
        eatHandSpriteRenderer.gameObject.SetActive(true);


        // Only weapon items add rank styling to the hand sprite.
        var weapon = _itemHolder.HoldingItem.GetComponent<NetworkWeapon>();
        if (weapon != null)
        {
            weapon.RankController.ApplyRankMaterialToRenderer(eatHandSpriteRenderer);
        }


        // 親のスケールを取得
        Vector3 parentScale = eatHandSpriteRenderer.transform.parent.lossyScale;

        // A zero axis in the parent scale would make the inversion below divide by zero. In that
        // case the scale from SpriteScaleOffset is kept and a warning is logged.
        if (parentScale.x == 0 || parentScale.y == 0 || parentScale.z == 0)
        {
            Debug.LogWarning("Parent scale is zero, cannot set eat hand scale correctly.");
            return;
        }

        // Replaces the earlier scale with the inverse of the parent's world scale, so the sprite
        // shows at world size 1. X is kept positive so a mirrored parent still mirrors it: a
        // parent scale of (-2, 0.5, 1) gives (0.5, 2, 1).
        parentScale.x = System.MathF.Abs(1 / parentScale.x);
        parentScale.y = 1 / parentScale.y;
        parentScale.z = 1 / parentScale.z;

        eatHandSpriteRenderer.transform.localScale = parentScale;
    }
}
