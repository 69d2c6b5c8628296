/*
 * Runs a player's item interaction. Each frame on the local player it picks the best item in reach
 * to hover. It turns pickup, drop and smash input into client-side predictions plus Mirror
 * commands that the server checks again. Handlers subscribed in Awake keep the hold animation, the
 * player's holding states, the control guides and the aura target in step with the ItemHolder and
 * weapon handler. Ordinary pickups and drops carry a prediction id that the server either acts on
 * or rejects back to the holder. Calls made on the server for a non-local player skip prediction
 * and act on the holder directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using _02.Scripts;
using Cysharp.Threading.Tasks;
using R3;
using R3.Triggers;
using Data;
using Data.Weapons;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Needs an ItemHolder on the same object. Awake also reads Player, Item, PlayerAnimation and
/// PlayerConditionController from it.
/// </summary>
[RequireComponent(typeof(ItemHolder))]
[DisallowMultipleComponent]
public class PlayerItemHolderController : NetworkBehaviour,
    IPlayerInput
{
    /// <summary>
    /// Base reach. The real reach is pickupRange * PickUpRangeMultiplier + the item's
    /// Interaction.Range, so 1.0 * 1.5 + 0.5 gives 2.0.
    /// </summary>
    [SerializeField] private float pickupRange = 1.0f;

    public float PickUpRangeMultiplier { get; set; } = 1.0f;

    [Header("Settings")]
    [SerializeField] private AnimationCurve eatCameraCurve;
    /// <summary>
    /// Aura whose target sprite renderer is moved by the hold, throw and weapon handlers in Awake
    /// and by client pickups.
    /// </summary>
    [SerializeField] private TargetSpriteAura targetSpriteAura;
    /// <summary>
    /// Server-synced switch. While false, FindClosestItem accepts no item, so nothing can be
    /// hovered.
    /// </summary>
    [SyncVar]
    [NonSerialized]
    public bool IsCanHoverItem = true;
    /// <summary>
    /// Set by UpdateClosestItem and cleared in OnDisable. OnInput uses it as the pickup target, and
    /// a null value turns PickAndDrop into a drop.
    /// </summary>
    public Item HoveredItem { get; private set; }
    public TargetSpriteAura TargetSpriteAura => targetSpriteAura;
    /// <summary>
    /// Items in this set fail CheckCondition, so they can't be hovered until RemoveThrowedItems
    /// takes them out.
    /// </summary>
    private readonly HashSet<Item> _throwedItems = new();
    /// <summary>
    /// Replaced on each rank display, so a newer display cancels an older one still waiting.
    /// DropItemClient sets it to null, which is why every use goes through ?. first.
    /// </summary>
    private CancellationTokenSource _weaponChangeCancellationTokenSource = new();

    private PlayerConditionController _conditionController;
    private ItemHolder _itemHolder;
    private Player _player;
    private PlayerAnimation _playerAnimation;
    private Item _playerItem;
    /// <summary>
    /// True while the pickup guide is shown, so each AddGuide for the hovered item is matched by
    /// exactly one RemoveGuide.
    /// </summary>
    private bool _lastHover = false;

    /// <summary>
    /// The GetComponent calls come first because every handler subscribed below reads these cached
    /// fields.
    /// </summary>
    private void Awake()
    {
        _player = GetComponent<Player>();
        _playerItem = GetComponent<Item>();
        _itemHolder = GetComponent<ItemHolder>();
        _playerAnimation = GetComponent<PlayerAnimation>();
        _conditionController = GetComponent<PlayerConditionController>();
        targetSpriteAura.OnAfterAuraCleared += OnSpriteAuraAfterAuraCleared;
        _itemHolder.OnHoldEvent += OnHoldEvent;
        // On the server, releasing an item only stops the hold animation. The client-side release
        // and removal handlers only reset the aura.
        _itemHolder.OnServerUnHoldEvent += (_, _) => { OnUnHold(); };
        _itemHolder.OnClientUnHoldEvent += (_, _) => { targetSpriteAura.ResetSpriteRenderer();};
        _itemHolder.OnRemoveBeingHoldEvent += (_, _) =>
        {
            targetSpriteAura.ResetSpriteRenderer();
        };
        // Fist and Smash weapons leave the aura where it is. Any other non-null weapon moves the
        // aura onto the weapon's own sprite renderer.
        _player.WeaponHandler.OnWeaponChanged += (weapon) =>
        {
            if (weapon == null) return;
            if (weapon.Data.Type == WeaponType.Fist) return;
            if (weapon.Data.Type == WeaponType.Smash) return;

            targetSpriteAura.SetTargetSpriteRenderer(_player.WeaponHandler.WeaponSpriteRenderer);
        };
        // While a weapon is equipped, a throw moves the aura onto the held item's sprite, and the
        // stop handler moves it back to the weapon sprite.
        _itemHolder.OnThrowStartEvent += (_, _) =>
        {
            if (_player.WeaponHandler.IsWeapon)
            {
                targetSpriteAura.SetTargetSpriteRenderer(_itemHolder.HoldingItem.ItemSprite);
            }
        };
        _itemHolder.OnThrowStopEvent += (_, _) =>
        {
            if (_player.WeaponHandler.IsWeapon)
            {
                targetSpriteAura.SetTargetSpriteRenderer(_player.WeaponHandler.WeaponSpriteRenderer);
            }
        };
        // The first handler keeps the holding states and guides current. The second shows the
        // attack damage change and weapon rank.
        _itemHolder.OnHoldItemChangedEvent += OnHoldChange;
        _itemHolder.OnRealHoldItemChangedEvent += ShowAttackDamage;

    }

    /// <summary>
    /// Plays the hold animation for any non-weapon item. A weapon item only gets it when the event
    /// has a holder and the player's locked weapon types include that weapon's type; other weapons
    /// skip this path.
    /// </summary>
    private void OnHoldEvent(object sender, ItemEventArgs e)
    {
        if (e.Item != null &&
            (e.Item.EventBehaviour is not WeaponItemEvent weaponItemEvent ||
             (e.ItemHolder != null && _player.LockedWeaponType.HasAnyFlag(weaponItemEvent.Weapon.Data.Type))))
        {
            OnHold();
            if (_itemHolder != null && _itemHolder.HoldingItem != null && _itemHolder.HoldingItem.ItemSprite != null) targetSpriteAura?.SetTargetSpriteRenderer(_itemHolder.HoldingItem.ItemSprite);
        }
    }

    private void OnDestroy()
    {
        if (targetSpriteAura != null)
        {
            targetSpriteAura.ResetSpriteRenderer();
        }
    }

    /// <summary>
    /// Static handler. It walks from the renderer the aura just released up to its Item, and only
    /// if that Item has a NetworkWeapon does it ask the rank controller to refresh the item's
    /// renderers.
    /// </summary>
    private static void OnSpriteAuraAfterAuraCleared(SpriteRenderer prevRenderer)
    {
        if (prevRenderer == null) return;

        prevRenderer.GetComponentInParent<Item>()
            ?.GetComponent<NetworkWeapon>()
            ?.RankController?.RefreshItemRenderers();
    }

    /// <summary>
    /// The player is itself an Item, so hover search stops while someone is holding this player,
    /// and it only runs on the local player.
    /// </summary>
    private void Update()
    {
        if (!_playerAnimation.isLocalPlayer) return;
        if (_playerItem.Holder != null) return;

        UpdateClosestItem();
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.yellow;
        if (_player == null) return;

        Gizmos.DrawWireSphere(_player.CenterPos, pickupRange);
    }

    /// <summary>
    /// Every gate must pass first: a performed action, not held (or held only by a
    /// PickupAbleItemHolder), alive, not frozen, and allowed by the condition controller.
    /// </summary>
    public void OnInput(InputAction.CallbackContext context)
    {
        if (!context.performed) return;
        if (_player.Item.Holder != null && _player.Item.Holder is not PickupAbleItemHolder) return;
        if (_player.IsDead || _player.IsFreeze) return;
        if (!_conditionController.CanPickUpOrDrop) return;

        var actionName = context.action.name;

        var item = HoveredItem;
        switch (actionName)
        {
            // On a gamepad, Throw with a hovered item acts as a pickup, but only when the hands
            // are empty.
            case "Throw" when item != null && InputManager.InputType.CurrentValue == InputType.Gamepad:
                if (!_itemHolder.IsHoldingItem && item.IsCanPickUp) PickupItemClient(item);
                break;
            // The guard makes PickAndDrop with a hovered item pick up. With nothing hovered it
            // falls to the next case, so PickAndDrop with a null item while holding drops.
            case "Pickup" or "PickAndDrop" when item != null:
                if (item.IsCanPickUp) PickupItemClient(item);
                break;
            case "Drop":
            case "PickAndDrop":
                if (item == null && _itemHolder.IsHoldingItem) Drop();
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Raised with the new hovered item each time it changes, and with null from OnDisable.
    /// </summary>
    public event Action<Item> IsHoveredItem;

    /// <summary>
    /// An empty hand clears the holding states only when no pickup is being predicted. This keeps a
    /// predicted pickup from being undone by an interim null change.
    /// </summary>
    private void OnHoldChange(object sender, HoldItemChangedEventArgs e)
    {
        Item item = e.Item;
        if (e.Item == null)
        {
            var hasPending =
                _itemHolder.PredictedItem != null ||
                _itemHolder.IsPredicting(ItemHolder.ActionType.Pickup, null);

            if (!hasPending)
            {
                _conditionController.RemoveStateCondition(PlayerState.Holding);
                _conditionController.RemoveStateCondition(PlayerState.HoldingWeapon);
                _conditionController.RemoveStateCondition(PlayerState.HoldingItem);
                EnsureWeaponVisualCleared();
            }

            if (isLocalPlayer && !hasPending) ControlGuide.RemoveGuide(Controls.Instance.Player.ThrowCharge, "Settings_ControlThrow_Keyboard");
        }
        else
        {
            // Weapons add HoldingWeapon and other items add HoldingItem. Holding is added in both
            // cases, and a non-weapon item also clears any leftover weapon visuals.
            var isWeapon = item.Type.HasFlagNonAlloc(ItemType.Weapon);
            _conditionController.AddStateCondition(PlayerState.Holding);
            _conditionController.AddStateCondition(isWeapon ? PlayerState.HoldingWeapon : PlayerState.HoldingItem);
            if (!isWeapon) EnsureWeaponVisualCleared();

            if (isLocalPlayer && !_player.IsDead) ControlGuide.AddGuide(Controls.Instance.Player.ThrowCharge, "Settings_ControlThrow_Keyboard");
        }
    }
    /// <summary>
    /// Does nothing when the weapon sprite is empty. Otherwise it turns off the weapon shader,
    /// resets the attack weapon and calls Grab.
    /// </summary>
    private void EnsureWeaponVisualCleared()
    {
        if (_player.WeaponHandler.WeaponSpriteRenderer.sprite == null)
        {
            return;
        }

        _player.WeaponHandler.ChangeWeaponShader(false);
        _player.Attack.ResetWeapon();
        _player.WeaponHandler.Grab();
    }

    /// <summary>
    /// The Production state forces no hover before the equality check. Because of that early
    /// return, guides and IsHoveredItem only change when the hovered item actually changes.
    /// </summary>
    private void UpdateClosestItem()
    {
        Item closestItem = FindClosestItem();
        if (!_itemHolder.IsHoldingItem && HoveredItem == null)
        {
            // Runs every frame while empty-handed with nothing hovered, so the gamepad throw guide
            // stays removed.
            ControlGuide.RemoveGuide(Controls.Instance.Player.Throw, "Settings_ControlThrow_Gamepad");
        }

        if (_player.State.HasState(PlayerState.Production))
        {
            closestItem = null;
        }

        if (HoveredItem == closestItem) return;

        if (_player.IsDead)
        {
            closestItem = null;
        }

        // Unhovers the old item and removes its pickup guide, keyed by that item's InteractionId,
        // before HoveredItem is replaced.
        if (HoveredItem != null && HoveredItem != closestItem)
        {
            HoveredItem.IsHovered = false;

            if (isLocalPlayer && _lastHover)
            {
                ControlGuide.RemoveGuide(Controls.Instance.Player.Pickup, HoveredItem.Data.Interaction.InteractionId);
                _lastHover = false;
            }
        }

        HoveredItem = closestItem;

        if (HoveredItem != null)
        {
            HoveredItem.IsHovered = true;
            // Swaps the drop guide for this item's pickup guide. On a gamepad it also shows the
            // throw guide, since Throw then works as a pickup.
            if (isLocalPlayer && !_lastHover)
            {
                ControlGuide.RemoveGuide(Controls.Instance.Player.Drop, "Settings_ControlDrop_Keyboard");
                ControlGuide.AddGuide(Controls.Instance.Player.Pickup, HoveredItem.Data.Interaction.InteractionId);
                if (InputManager.InputType.CurrentValue == InputType.Gamepad)
                {
                    ControlGuide.AddGuide(Controls.Instance.Player.Throw, "Settings_ControlThrow_Gamepad");
                }
                _lastHover = true;
            }
        }

        IsHoveredItem?.Invoke(closestItem);
    }

    /// <summary>
    /// Clears hover and its guides so a disabled controller leaves no item marked as hovered, then
    /// tells listeners with null.
    /// </summary>
    private void OnDisable()
    {
        if (HoveredItem != null)
        {
            HoveredItem.IsHovered = false;

            if (isLocalPlayer)
            {
                ControlGuide.RemoveGuide(Controls.Instance.Player.Pickup, HoveredItem.Data.Interaction.InteractionId);
            }

            ControlGuide.RemoveGuide(Controls.Instance.Player.Throw, "Settings_ControlThrow_Gamepad");
        }
        HoveredItem = null;
        IsHoveredItem?.Invoke(null);
    }

    /// <summary>
    /// A higher Interaction.Order always wins, and distance only breaks ties between equal orders.
    /// An order-2 item 3 units away beats an order-1 item 0.5 away. Among equal orders the nearer
    /// wins, and an exact distance tie keeps the item that comes earlier in ItemManager.Items.
    /// </summary>
    private Item FindClosestItem()
    {
        if (_player.IsDead) return null;
        if (!_player.Item.IsGrounded) return null;

        Item closestItem = null;
        var highestOrder = int.MinValue;
        var closestDistSq = float.MaxValue;
        Vector3 playerPos = _player.CenterPos;

        var items = ItemManager.Items;
        var count = items.Count;

        for (var i = 0; i < count; i++)
        {
            var item = items[i];
            if (CheckCondition(item) && IsCanHoverItem)
            {
                // The Vector3 difference goes into Vector2.SqrMagnitude, so height along z is
                // ignored. Squared distances are compared to avoid square roots.
                var distSq = Vector2.SqrMagnitude(item.itemSpriteTransform.position - playerPos);
                var currentOrder = item.Data.Interaction.Order;
                var shouldUpdate = false;

                if (!closestItem || currentOrder > highestOrder)
                {
                    shouldUpdate = true;
                }
                else if (currentOrder == highestOrder)
                {
                    // orders are equal, compare distance
                    if (distSq >= closestDistSq) continue; // not closer

                    shouldUpdate = true;
                }

                if (shouldUpdate)
                {
                    closestItem = item;
                    highestOrder = currentOrder;
                    closestDistSq = distSq;
                }
            }
        }
        return closestItem;
    }

    /// <summary>
    /// An item passes only if it is not this player, can be picked up, was not thrown by this
    /// player, is not a Monster, is interactable and is within reach. Player-type items pass only
    /// where NetworkServer is active.
    /// </summary>
    public bool CheckCondition(Item item)
    {
        if (item == _playerItem) return false;
        if (!item.IsCanPickUp) return false;
        if (_throwedItems.Contains(item)) return false;
        if (item.Type.HasFlagNonAlloc(ItemType.Monster)) return false;
        if (!NetworkServer.active && item.Type.HasFlagNonAlloc(ItemType.Player)) return false;

        if (!item.IsInteractable) return false;

        return IsInPickupRange(item);
    }

    private void OnHold()
    {
        _playerAnimation.HoldTrigger();
        _playerAnimation.HoldAnimation(true);
    }

    private void OnUnHold()
    {
        _playerAnimation.HoldAnimation(false);
    }

    /// <summary>
    /// Server handler for trigger-only items, sent without a prediction id. It repeats the client
    /// checks and also refuses while this player is held or out of range. Trigger-only items don't
    /// force the current item to drop.
    /// </summary>
    [Command]
    void Pickup(Item item)
    {
        if (_player.IsDead) return;
        if (!_itemHolder.IsCanPickUp) return;
        if (_player.Item.IsHeld) return;
        if (item == null) return;
        if (item.Holder != null && item.Holder is not PickupAbleItemHolder) return;
        if (!IsInPickupRange(item)) return;
        if (!item.isOnlyTrigger)
        {
            if (_itemHolder.HoldingItem != null)
            {
                _itemHolder.HoldingItem.Drop();
            }
        }

        item.ServerPickUp(_itemHolder);
    }

    /// <summary>
    /// Squared distance from the item sprite to the player centre, compared strictly. With a reach
    /// of 2.0, a distance of exactly 2.0 (4.0 squared) is out of range.
    /// </summary>
    private bool IsInPickupRange(Item item)
    {
        float sqrDistance = ((Vector2)item.itemSpriteTransform.position - _player.CenterPos).sqrMagnitude;
        var range = pickupRange * PickUpRangeMultiplier + item.Data.Interaction.Range;
        return sqrDistance < range * range;
    }

    /// <summary>
    /// Server handler for predicted pickups. Every failed check sends the prediction id back as
    /// rejected, but only if it is valid. A pickup that passes always drops the current item before
    /// taking the new one.
    /// </summary>
    [Command]
    private void Pickup(Item item, NetworkUuid predictionId)
    {
        void TargetRejectPickup(NetworkUuid id)
        {
            if (id.IsValid) _itemHolder.TargetRejectPrediction(id, ItemHolder.ActionType.Pickup);
        }

        if (_player.IsDead)
        {
            TargetRejectPickup(predictionId);
            return;
        }
        if (!_itemHolder.IsCanPickUp)
        {
            TargetRejectPickup(predictionId);
            return;
        }
        if (_player.Item.IsHeld)
        {
            TargetRejectPickup(predictionId);
            return;
        }
        if (item == null)
        {
            TargetRejectPickup(predictionId);
            return;
        }
        if (item.Holder != null && item.Holder is not PickupAbleItemHolder)
        {
            TargetRejectPickup(predictionId);
            return;
        }
        if (!IsInPickupRange(item))
        {
            TargetRejectPickup(predictionId);
            return;
        }

        if (_itemHolder.HoldingItem != null)
        {
            _itemHolder.HoldingItem.Drop(); // 현재 들고 있는 아이템 드롭
        }

        item.PickUp(_itemHolder, predictionId);
    }

    /// <summary>
    /// Non-trigger items are predicted on the client. The holder reserves an id, the command
    /// carries it, and the local hold animation, outline and aura update at once instead of waiting
    /// for the server. Trigger-only items only send the plain command. Weapon lock is predicted on
    /// both paths.
    /// </summary>
    private void PickupItemClient(Item item)
    {
        if (_player.IsDead) return;
        if (!_itemHolder.IsCanPickUp) return;
        if (item == null) return;
        if (item.Holder != null && item.Holder is not PickupAbleItemHolder) return;

        if (!item.isOnlyTrigger)
        {
            var predictionId = _itemHolder.PredictPickupWithId(item);

            Pickup(item, predictionId);

            if (_playerAnimation.isLocalPlayer)
            {
                _playerAnimation.ClientHoldTrigger();
                _playerAnimation.ClientHoldAnimation(true);
            }

            if (item.EventBehaviour != null)
            {
                item.EventBehaviour?.SetOutline(false);
            }

            if (item.EventBehaviour is WeaponItemEvent weaponItemEvent)
            {
                weaponItemEvent.PredictWeaponHold(item, _itemHolder);
            }
            else if (item.ItemSprite != null)
            {
                targetSpriteAura?.SetTargetSpriteRenderer(item.ItemSprite);
            }
        }
        else
        {
            Pickup(item);
        }

        if (item.EventBehaviour is WeaponItemEvent weaponItemEvent2)
        {
            weaponItemEvent2.PredictWeaponLock(item, _itemHolder);
        }

    }

    /// <summary>
    /// Local player only. Each weapon's bonus is its rank damage modifier applied to base attack,
    /// minus base. Locked weapon types count as 0. With base 10, an old weapon giving 13 and a new
    /// one giving 18, the diff is 8 - 3 = 5, and the increase text is shown.
    /// </summary>
    private void ShowAttackDamage(object sender, HoldItemChangedEventArgs holdItemChangedEventArgs)
    {
        if (!_player.IsInitialized) return;
        if (!NPCTextManager.IsExist) return;
        if (!_player.isLocalPlayer) return;

        NetworkWeapon prevWeapon = holdItemChangedEventArgs?.PrevItem?.GetComponent<NetworkWeapon>();
        NetworkWeapon currentWeapon = holdItemChangedEventArgs?.Item?.GetComponent<NetworkWeapon>();

        float prevAttackDamage = prevWeapon != null && !_player.LockedWeaponType.HasAnyFlag(prevWeapon.Data.Type)
            ? prevWeapon.RankController.RankData.AttackDamage.Apply(_player.Stat.AttackDamage.BaseValue) - _player.Stat.AttackDamage.BaseValue
            : 0;
        float currentAttackDamage = currentWeapon != null && !_player.LockedWeaponType.HasAnyFlag(currentWeapon.Data.Type)
            ? currentWeapon.RankController.RankData.AttackDamage.Apply(_player.Stat.AttackDamage.BaseValue) - _player.Stat.AttackDamage.BaseValue
            : 0;

        float diff = Mathf.RoundToInt(currentAttackDamage - prevAttackDamage);

        if (currentWeapon != null)
        {
            // 무기의 공격력, 등급을 보여준다.
            CmdShowWeaponRank(currentWeapon);
        }

        // The rank command has already been sent, so a new weapon with no damage change still
        // shows its rank, just without the diff text.
        if (diff == 0) return;

        var color = "ffffff";
        var arrow = "";
        switch (diff)
        {
            case < 0:
                color = "99140d";
                arrow = "<sprite name=\"Decrease\">";
                break;
            case > 0:
                color = "9ed620";
                arrow = "<sprite name=\"Increase\">";
                break;
        }

        var preset = DisplayTextUtility.GetPreset(TextType.WeaponDiff);
        var builder = preset.GetBuilder();
        builder = builder.SetText(LanguageManager.Text("Script_WeaponAttackDamage").Format(diff, color, arrow));
        builder = builder.SetPosition(_player.CenterPos);
        builder.Build();
    }

    /// <summary>
    /// requiresAuthority is false, so the server accepts this command from any client.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdShowWeaponRank(NetworkWeapon currentWeapon)
    {
        ShowWeaponRankAsync(currentWeapon).Forget();
    }

    /// <summary>
    /// Cancels any rank display still waiting, then waits 0.1 seconds of scaled time. It shows the
    /// rank only if the weapon is still the current one, so fast weapon swaps show only the last
    /// weapon. Ranks above 8 use the NPCTextType with value 1, and all others use 0.
    /// </summary>
    private async UniTask ShowWeaponRankAsync(NetworkWeapon currentWeapon)
    {
        _weaponChangeCancellationTokenSource?.Cancel();
        _weaponChangeCancellationTokenSource?.Dispose();
        _weaponChangeCancellationTokenSource = new CancellationTokenSource();
        CancellationToken token = _weaponChangeCancellationTokenSource.Token;

        await UniTask.WaitForSeconds(0.1f, false, PlayerLoopTiming.Update, token);

        if (currentWeapon != _player.WeaponHandler.CurrentWeapon) return;

        var rank = currentWeapon.RankController.RankData.Rank.Value;
        var type = (NPCTextType)((int)rank > 8 ? 1 : 0);

        NPCTextManager.Instance.CreateNPCText(_player.CenterPos, new WeaponRankString
        {
            WeaponId = currentWeapon.WeaponName.CurrentValue,
            Rank = rank
        }, 1f, type);
    }

    /// <summary>
    /// The owning local client takes the predicted path. Anything else drops directly when running
    /// as server, and does nothing otherwise.
    /// </summary>
    public void Drop()
    {
        if (isOwned && isLocalPlayer)
        {
            DropItemClient();
        }
        else if (NetworkServer.active)
        {
            ServerDropItem();
        }
    }

    /// <summary>
    /// Works from ComputedItem rather than HoldingItem. It cancels any rank display still waiting,
    /// clears the throw guides and hold animation locally, and predicts the drop and weapon drop
    /// before the command goes out.
    /// </summary>
    private void DropItemClient()
    {
        if (!_itemHolder.IsCanPickUp) return;
        if (_itemHolder.ComputedItem == null) return;

        _weaponChangeCancellationTokenSource?.Cancel();
        _weaponChangeCancellationTokenSource?.Dispose();
        _weaponChangeCancellationTokenSource = null;

        if (isLocalPlayer)
        {
            ControlGuide.RemoveGuide(Controls.Instance.Player.ThrowCharge, "Settings_ControlThrow_Keyboard");
            _playerAnimation.ClientHoldAnimation(false);
            ControlGuide.RemoveGuide(Controls.Instance.Player.Throw, "Settings_ControlThrow_Gamepad");
        }

        var item = _itemHolder.ComputedItem;
        var dropId = _itemHolder.PredictDropWithId();

        if (item != null && item.EventBehaviour is WeaponItemEvent weaponItemEvent)
        {
            weaponItemEvent.PredictWeaponDrop(_itemHolder);
        }

        CmdDropServer(dropId);
    }

    /// <summary>
    /// Stores the client's prediction id on the held item before Drop, so the drop can be matched
    /// to it. If nothing is held, the prediction is rejected instead.
    /// </summary>
    [Command]
    private void CmdDropServer(NetworkUuid predictionId)
    {
        if (_itemHolder.HoldingItem)
        {
            if (predictionId.IsValid)
                _itemHolder.HoldingItem._currentDropPredictionId = predictionId;
            _itemHolder.HoldingItem.Drop();
            return;
        }

        if (predictionId.IsValid) _itemHolder.TargetRejectPrediction(predictionId, ItemHolder.ActionType.Drop);
    }

    /// <summary>
    /// Drops without prediction. It only runs on the server.
    /// </summary>
    [ServerCallback]
    private void ServerDropItem()
    {
        if (!NetworkServer.active) return;
        if (!_itemHolder.HoldingItem) return;

        _itemHolder.HoldingItem.Drop();
    }

    /// <summary>
    /// Resets the weapon cooldown first, then smashes the item in hand.
    /// </summary>
    public void Use()
    {
        if (CanUse())
        {
            _player.Attack.PlayerWeapon.ResetCoolTime();
            _itemHolder.ComputedItem.Smash();
        }
    }

    /// <summary>
    /// Smashing needs all of these: not frozen, able to pick up, holding a smashable item, a
    /// current weapon with id Item_Hand that allows attack input, an attack that is ready, and a
    /// state that allows smashing.
    /// </summary>
    public bool CanUse()
    {
        if (_player.IsFreeze) return false;
        if (!_itemHolder.IsCanPickUp) return false;

        var item = _itemHolder.ComputedItem;

        if (item == null) return false;
        if (!item.Data.Interaction.IsSmashable) return false;

        var weapon = _player.WeaponHandler.CurrentWeapon;

        if (weapon == null) return false;
        if (!weapon.CanAttackButton) return false;
        if (weapon.Data.Id != "Item_Hand") return false;

        if (!_player.Attack.PlayerWeapon.CanAttack) return false;
        if (!_player.State.CanSmash) return false;

        return true;
    }

    /// <summary>
    /// Player-type items are always refused. On the server for a non-local player it repeats the
    /// command's checks and picks up directly. Every other caller goes through the client
    /// prediction path.
    /// </summary>
    public void PickupItem(Item item)
    {
        if (item == null) return;
        if (item.Type.HasFlagNonAlloc(ItemType.Player)) return;

        if (NetworkServer.active && !isLocalPlayer)
        {
            if (_player.IsDead) return;
            if (!_itemHolder.IsCanPickUp) return;
            if (_player.Item.IsHeld) return;
            if (item.Holder != null && item.Holder is not PickupAbleItemHolder) return;

            if (!IsInPickupRange(item)) return;

            if (_itemHolder.HoldingItem != null)
            {
                _itemHolder.HoldingItem.Drop();
            }

            item.ServerPickUp(_itemHolder);

            return;
        }

        PickupItemClient(item);
    }

    /// <summary>
    /// Together with RemoveThrowedItems, controls which items CheckCondition leaves out of hover.
    /// </summary>
    public void AddThrowedItem(Item item)
    {
        _throwedItems.Add(item);
    }

    public void RemoveThrowedItems(Item item)
    {
        _throwedItems.Remove(item);
    }

    private void JustDrop(AttackEvent attackEvent)
    {
        if (_player.isOwned)
        {
            _player.IsFreeze = false;
            Define.CinemachineCamera.OrthographicSizeValue.RemoveCalculatorFromSource(this);
        }

        _player.OnClientDeadEvent -= JustDrop;
    }
}
