/*
 * Connects an Item's gameplay events to default server and client handling: pickup, drop, throw,
 * hold, removal, eating, hover outlines, smash attacks and network authority. Awake first counts
 * the handlers each Item event already has, then subscribes its own methods. Each default handler
 * checks that count and returns early when other subscribers were already attached, so those
 * subscribers take over. Pickup, drop and throw handlers also read the Item's pending client
 * prediction id and clear it once the action is applied or rejected. Hold and unhold work as a
 * pair: hold adds a smash listener, weapon stat modifiers and traits to the holder's entity, and
 * unhold removes them again.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using CyvaVan.Util.Preset;
using Mirror;
using UnityEngine;
using ZLinq;

/// <summary>
/// Lives next to an Item and gives it default behaviour that derived classes can override per event
/// through the protected virtual handlers.
/// </summary>
[RequireComponent(typeof(Item))]
public class ItemEventBehaviour : NetworkBehaviour
{
    /// <summary>
    /// Every Outline under this object, inactive children included, gathered once in Awake so hover
    /// and hold can toggle them all together.
    /// </summary>
    private Outline[] _outlineSpriteRenderers;
    /// <summary>
    /// Number of handlers each Item event had before Awake added this component's own, keyed by the
    /// event name; derived classes can read it too.
    /// </summary>
    protected readonly Dictionary<string, int> _eventCount = new();

    /// <summary>
    /// Set once in Awake from the required Item component; every handler reads prediction ids and
    /// data from it.
    /// </summary>
    public Item Item
    {
        get;
        private set;
    }

    /// <summary>
    /// Counts must be taken before the += lines below; otherwise every count would include this
    /// component's own handler and every default would be skipped.
    /// </summary>
    protected virtual void Awake()
    {
        Item = GetComponent<Item>();
        _outlineSpriteRenderers = GetComponentsInChildren<Outline>(true);
        // Example: if one other component subscribed to OnPickupEvent before this Awake, the
        // stored count is 1 and OnPickup rejects any pending prediction and returns instead of
        // picking up. Subscribers added after Awake never change these counts.
        _eventCount.Add(nameof(Item.OnPickupEvent), Item.OnPickupEvent?.GetInvocationList().Length ?? 0);
        _eventCount.Add(nameof(Item.OnDropEvent), Item.OnDropEvent?.GetInvocationList().Length ?? 0);
        _eventCount.Add(nameof(Item.OnSmash), Item.OnSmash?.GetInvocationList().Length ?? 0);
        _eventCount.Add(nameof(Item.OnThrowEvent), Item.OnThrowEvent?.GetInvocationList().Length ?? 0);
        _eventCount.Add(nameof(Item.OnStartThrowEvent), Item.OnStartThrowEvent?.GetInvocationList().Length ?? 0);
        _eventCount.Add(nameof(Item.OnStopThrowEvent), Item.OnStopThrowEvent?.GetInvocationList().Length ?? 0);
        _eventCount.Add(
            nameof(Item.OnStartAnimationChargeEvent),
            Item.OnStartAnimationChargeEvent?.GetInvocationList().Length ?? 0
        );
        _eventCount.Add(
            nameof(Item.OnStopAnimationChargeEvent),
            Item.OnStopAnimationChargeEvent?.GetInvocationList().Length ?? 0
        );
        _eventCount.Add(nameof(Item.OnGroundedEvent), Item.OnGroundedEvent?.GetInvocationList().Length ?? 0);
        _eventCount.Add(nameof(Item.OnServerHoldEvent), Item.OnServerHoldEvent?.GetInvocationList().Length ?? 0);
        _eventCount.Add(nameof(Item.OnServerUnHoldEvent), Item.OnServerUnHoldEvent?.GetInvocationList().Length ?? 0);
        _eventCount.Add(nameof(Item.OnRemoveEvent), Item.OnRemoveEvent?.GetInvocationList().Length ?? 0);
        _eventCount.Add(
            nameof(Item.OnRemoveBeingHoldEvent),
            Item.OnRemoveBeingHoldEvent?.GetInvocationList().Length ?? 0
        );
        _eventCount.Add(nameof(Item.OnHolderChangedEvent), Item.OnHolderChangedEvent?.GetInvocationList().Length ?? 0);
        _eventCount.Add(
            nameof(Item.OnHoveredChangedEvent),
            Item.OnHoveredChangedEvent?.GetInvocationList().Length ?? 0
        );
        _eventCount.Add(nameof(Item.OnEatEvent), Item.OnEatEvent?.GetInvocationList().Length ?? 0);
        _eventCount.Add(nameof(Item.OnClientUnHoldEvent), Item.OnClientUnHoldEvent?.GetInvocationList().Length ?? 0);
        _eventCount.Add(nameof(Item.OnClientHoldEvent), Item.OnClientHoldEvent?.GetInvocationList().Length ?? 0);

        // OnThrowHit is subscribed without a count, so OnThrowHitted has no early-return check.
        Item.OnPickupEvent += OnPickup;
        Item.OnDropEvent += OnDrop;
        Item.OnSmash += OnSmash;
        Item.OnThrowEvent += OnThrow;
        Item.OnStartThrowEvent += OnStartThrow;
        Item.OnStopThrowEvent += OnStopThrow;
        Item.OnStartAnimationChargeEvent += OnStartAnimationCharge;
        Item.OnStopAnimationChargeEvent += OnStopAnimationCharge;

        Item.OnGroundedEvent += OnGrounded;

        Item.OnServerHoldEvent += OnHold;
        Item.OnClientHoldEvent += RpcOnHold;
        Item.OnServerUnHoldEvent += OnUnHold;
        Item.OnRemoveEvent += OnRemove;
        Item.OnRemoveBeingHoldEvent += OnRemoveBeingHold;
        Item.OnHolderChangedEvent += OnHolderChanged;

        Item.OnHoveredChangedEvent += OnHoveredChanged;

        Item.OnEatEvent += OnEat;

        Item.OnThrowHit += OnThrowHitted;

        Item.OnClientUnHoldEvent += RpcOnUnHold;
    }

    /// <summary>
    /// Keeps a disabled item from staying highlighted.
    /// </summary>
    private void OnDisable()
    {
        SetOutline(false);
    }

    /// <summary>
    /// Validates a pickup on the holder's behalf. Every failure path clears the pending pickup
    /// prediction id, and sends a rejection to the holder whenever there is one.
    /// </summary>
    protected virtual void OnPickup(object sender, ItemEventArgs e)
    {
        // A blocked item refuses the pickup before any other check.
        if (Item.blockPickup)
        {
            if (Item._currentPickupPredictionId.HasValue && e.ItemHolder != null)
            {
                e.ItemHolder.TargetRejectPrediction(Item._currentPickupPredictionId.Value, ItemHolder.ActionType.Pickup);
                Item._currentPickupPredictionId = null;
            }

            return;
        }

        // Another earlier subscriber owns pickups, so the client's prediction is rejected here
        // rather than left pending.
        if (_eventCount[nameof(Item.OnPickupEvent)] > 0)
        {
            if (Item._currentPickupPredictionId.HasValue && e.ItemHolder != null)
            {
                e.ItemHolder.TargetRejectPrediction(Item._currentPickupPredictionId.Value, ItemHolder.ActionType.Pickup);
                Item._currentPickupPredictionId = null;
            }

            return;
        }

        Item item = (Item)sender;
        ItemHolder player = e.ItemHolder;
        // With no holder there is nobody to send a rejection to, so the id is only cleared.
        if (player == null)
        {
            Debug.LogError("Player is null");
            if (Item._currentPickupPredictionId.HasValue)
            {
                Item._currentPickupPredictionId = null;
            }

            return;
        }

        if (item == null)
        {
            Debug.LogError("Item is null");
            if (Item._currentPickupPredictionId.HasValue && player != null)
            {
                player.TargetRejectPrediction(Item._currentPickupPredictionId.Value, ItemHolder.ActionType.Pickup);
                Item._currentPickupPredictionId = null;
            }

            return;
        }

        if (!player.IsCanPickUp)
        {
            Debug.LogError("Player is not can pick up");
            if (Item._currentPickupPredictionId.HasValue)
            {
                player.TargetRejectPrediction(Item._currentPickupPredictionId.Value, ItemHolder.ActionType.Pickup);
                Item._currentPickupPredictionId = null;
            }

            return;
        }

        // An item held by a PickupAbleItemHolder may still be taken. Any other current holder
        // blocks the pickup.
        if (item.Holder != null &&
            item.Holder is not PickupAbleItemHolder)
        {
            Debug.LogWarning("Item " + item.id + " is already held by " + item.Holder.name);
            if (!Item._currentPickupPredictionId.HasValue)
            {
                return;
            }

            player.TargetRejectPrediction(Item._currentPickupPredictionId.Value, ItemHolder.ActionType.Pickup);
            Item._currentPickupPredictionId = null;
            return;
        }

        // The holder is told about the change from its current item to the new one before the old
        // item is dropped and the new holder is assigned.
        player.OnRealHoldItemChangedEventInvoke(player.HoldingItem, item);
        if (player.IsHoldingItem)
        {
            player.HoldingItem.Drop();
        }

        item.Holder = player;
        // The pending prediction id, or NetworkUuid.Empty when the client predicted nothing, is
        // handed to the holder so it can match its prediction, then cleared.
        player.OnPickUp(item, Item._currentPickupPredictionId ?? NetworkUuid.Empty);
        Item._currentPickupPredictionId = null;
    }

    /// <summary>
    /// Drops the item for the holder. Failures reject and clear the pending drop prediction just as
    /// pickup does.
    /// </summary>
    protected virtual void OnDrop(object sender, ItemEventArgs e)
    {
        if (_eventCount[nameof(Item.OnDropEvent)] > 0)
        {
            if (Item._currentDropPredictionId.HasValue && e.ItemHolder != null)
            {
                e.ItemHolder.TargetRejectPrediction(Item._currentDropPredictionId.Value, ItemHolder.ActionType.Drop);
                Item._currentDropPredictionId = null;
            }

            return;
        }

        Item item = (Item)sender;
        ItemHolder player = e.ItemHolder;
        // A netId of 0 means Mirror has not spawned the object on the network, so the drop is
        // refused.
        if (item == null || item.netId == 0)
        {
            if (Item._currentDropPredictionId.HasValue && player != null)
            {
                player.TargetRejectPrediction(Item._currentDropPredictionId.Value, ItemHolder.ActionType.Drop);
                Item._currentDropPredictionId = null;
            }

            return;
        }

        // The holder is cleared before the holder's OnDrop runs.
        item.Holder = null;
        player.OnDrop(item, Item._currentDropPredictionId ?? NetworkUuid.Empty);
        Item._currentDropPredictionId = null;
    }

    /// <summary>
    /// Rotates the item's sprite offset by the parent's rotation and adds it to the parent
    /// position, dropping z. Example: parent at (1,2), rotated 90° about z, offset (1,0) gives
    /// (1,3).
    /// </summary>
    public virtual Vector2 GetItemSpriteTransformPosition(Transform parent)
    {
        return parent.position + parent.rotation * Item.itemSpriteTransformOffset;
    }

    /// <summary>
    /// Forwards throw start to the holder. A missing holder is tolerated, a missing item is logged.
    /// </summary>
    protected virtual void OnStartThrow(object sender, ItemEventArgs e)
    {
        if (_eventCount[nameof(Item.OnStartThrowEvent)] > 0)
        {
            return;
        }

        Item item = (Item)sender;
        ItemHolder player = e.ItemHolder;
        if (item == null)
        {
            Debug.LogError("Item is null");
            return;
        }

        player?.OnThrowStart(item);
    }

    protected virtual void OnStopThrow(object sender, ItemEventArgs e)
    {
        if (_eventCount[nameof(Item.OnStopThrowEvent)] > 0)
        {
            return;
        }

        Item item = (Item)sender;
        ItemHolder player = e.ItemHolder;
        if (item == null)
        {
            Debug.LogError("Item is null");
            return;
        }

        player?.OnThrowStop(item);
    }

    /// <summary>
    /// No default behaviour beyond the subscriber check, so overrides can add charge animation
    /// handling.
    /// </summary>
    protected virtual void OnStartAnimationCharge(object sender, ItemEventArgs e)
    {
        if (_eventCount[nameof(Item.OnStartAnimationChargeEvent)] > 0)
        {
            return;
        }
    }

    protected virtual void OnStopAnimationCharge(object sender, ItemEventArgs e)
    {
        if (_eventCount[nameof(Item.OnStopAnimationChargeEvent)] > 0)
        {
            return;
        }
    }

    /// <summary>
    /// Assumes Awake has already filled the outline array.
    /// </summary>
    public void SetOutline(bool isOutline)
    {
        foreach (Outline outline in _outlineSpriteRenderers)
        {
            outline.SetOutline(isOutline);
        }
    }

    /// <summary>
    /// Completes a throw. A failed throw rejects and clears the pending throw prediction.
    /// </summary>
    protected virtual void OnThrow(object sender, ThrowItemEventArgs e)
    {
        if (_eventCount[nameof(Item.OnThrowEvent)] > 0)
        {
            if (Item._currentThrowPredictionId.HasValue && e.ItemHolder != null)
            {
                e.ItemHolder.TargetRejectPrediction(Item._currentThrowPredictionId.Value, ItemHolder.ActionType.Throw);
                Item._currentThrowPredictionId = null;
            }

            return;
        }

        Item item = (Item)sender;
        ItemHolder player = e.ItemHolder;
        if (item == null)
        {
            Debug.LogError("Item is null");
            if (Item._currentThrowPredictionId.HasValue && player != null)
            {
                player.TargetRejectPrediction(Item._currentThrowPredictionId.Value, ItemHolder.ActionType.Throw);
                Item._currentThrowPredictionId = null;
            }

            return;
        }

        // Throw state is reset before the holder throws toward e.TargetPosition. Holder stays set
        // during the holder's OnThrow and is cleared only afterwards.
        item.ResetThrow();
        player.OnThrow(item, e.TargetPosition, Item._currentThrowPredictionId ?? NetworkUuid.Empty);
        item.Holder = null;
        Item._currentThrowPredictionId = null;
    }

    /// <summary>
    /// Plays the landing sound when an item reaches the ground.
    /// </summary>
    protected virtual void OnGrounded(object sender, ItemEventArgs e)
    {
        // Unlike the other handlers this skips only when two or more earlier subscribers exist, so
        // with exactly one the default sound still plays.
        if (_eventCount[nameof(Item.OnGroundedEvent)] > 1)
        {
            return;
        }

        if (Item == null)
        {
            return;
        }

        // Items with a BreakHandle play no drop sound here.
        if (Item.GetComponent<BreakHandle>() == null)
        {
            PlayDropSound();
        }
    }

    /// <summary>
    /// Plays locally on whichever side runs it, audible between 0.2 and 8 units from the item.
    /// </summary>
    private void PlayDropSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(
            new SoundData
            {
                Volume = 1, MinDistance = 0.2f, MaxDistance = 8f, Position = Item.transform.position,
                SoundEnum = SoundEnum.Item_Drop,
            }
        );
    }

    /// <summary>
    /// Runs on every client and starts the holder's async throw toward targetPos without awaiting
    /// it.
    /// </summary>
    [ClientRpc]
    private void RpcReturnInWorldBound(ItemHolder itemHolder, Item item
        , Vector3 targetPos
    )
    {
        itemHolder.OnThrowAsync(item, targetPos).Forget();
    }

    /// <summary>
    /// Triggers the smash animation on a holding Player through its RPC. Non-player holders are
    /// ignored.
    /// </summary>
    protected virtual void OnSmash(object sender, ItemEventArgs e)
    {
        if (_eventCount[nameof(Item.OnSmash)] > 0)
        {
            return;
        }

        if (e.ItemHolder == null)
        {
            return;
        }

        if (e.ItemHolder.CurrentEntity is not Player playerEntity)
        {
            return;
        }

        playerEntity.Attack.playerAnimation.RpcSmash();
    }

    protected virtual void OnUseEnd(object sender, ItemEventArgs e)
    {
    }


    /// <summary>
    /// Subscribed to the holding Player's smash event in OnHold. It acts only on the server and
    /// only while a Player holds the item.
    /// </summary>
    protected void HandleSmash()
    {
        if (NetworkServer.active == false)
        {
            return;
        }

        if (Item.Holder == null)
        {
            return;
        }

        if (Item.Holder.CurrentEntity is not Player playerEntity)
        {
            return;
        }

        // The swing sound is relayed to all clients, then the arc attack runs and a randomly
        // picked weapon sound plays at the player, audible up to 6 units.
        CmdPlaySmashSound();
        playerEntity.Attack.ArcAttack.Attack(0);

        // RandomPick chooses from the item's configured weapon sound list each time.
        SoundEnum randomSoundEffect = Item.weaponSoundEffectList.RandomPick();
        MonoSingleton<SoundManager>.Instance.PlaySound(
            new SoundData
            {
                Volume = 1,
                MinDistance = 0.2f,
                MaxDistance = 6,
                Position = playerEntity.transform.position,
                SoundEnum = randomSoundEffect,
            }
        );
    }

    [Command(requiresAuthority = false)]
    private void CmdPlaySmashSound()
    {
        RpcPlaySmashSound();
    }

    /// <summary>
    /// Plays the swing sound on each client at the item's position.
    /// </summary>
    [ClientRpc]
    private void RpcPlaySmashSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(
            new SoundData
            {
                Volume = 1, MinDistance = 3f, Position = Item.transform.position, SoundEnum = SoundEnum.Branch_Swing,
            }
        );
    }

    /// <summary>
    /// Hook for hits landed by a thrown item. Empty by default.
    /// </summary>
    protected virtual void OnThrowHitted(object sender, ThrowItemHitEntityEventArgs e)
    {
    }

    /// <summary>
    /// Client-side hold. The item's shadow follows the holder's IsShowShadow setting, and is left
    /// unchanged when there is no holder.
    /// </summary>
    protected virtual void RpcOnHold(object sender, ItemEventArgs e)
    {
        Item item = (Item)sender;
        if (item.Holder == null)
        {
            return;
        }

        item.IsShadowVisible = item.Holder.IsShowShadow;
    }

    /// <summary>
    /// Client-side unhold always makes the shadow visible again.
    /// </summary>
    protected virtual void RpcOnUnHold(object sender, ItemEventArgs e)
    {
        Item item = (Item)sender;
        item.IsShadowVisible = true;
    }

    /// <summary>
    /// Server-side hold. It applies everything OnUnHold later removes, so each hold must be matched
    /// by an unhold or HandleSmash stays subscribed, once per extra hold.
    /// </summary>
    protected virtual void OnHold(object sender, ItemEventArgs e)
    {
        if (_eventCount[nameof(Item.OnServerHoldEvent)] > 0)
        {
            return;
        }

        SetOutline(false);
        Item item = (Item)sender;
        if (item.Holder == null)
        {
            return;
        }

        if (item.Holder.CurrentEntity is Player player)
        {
            // Ties the player's smash event to this item's attack and sounds.
            player.Attack.OnSmashEvent += HandleSmash;
        }

        // Adds a modifier, sourced from this component, for every nonzero weapon stat of the
        // item's data. Any exception from the lookup or application is swallowed so the hold still
        // completes.
        try
        {
            foreach (var stats in Database.Search<Data.Weapons.Weapon>(Item.Data.Id).Stat.Stats
                         .AsValueEnumerable()
                         .Where(stats => stats.Value.Value != 0)
                    )
            {
                e.ItemHolder.CurrentEntity.Stat[stats.Key]
                    .AddStatModifier(stats.Value.GetModifier(this));
            }
        }
        catch (Exception)
        {
        }

        // Each trait is added on its own, so one TraitException doesn't stop the rest. Non-player
        // holders get no traits.
        foreach (Traits.TraitInitializer initializer in item.TraitInitializers)
        {
            try
            {
                if (e.ItemHolder.CurrentEntity is Player playerTargetTraits)
                {
                    playerTargetTraits.TraitHolder.AddTrait(initializer.Trait);
                }
            }
            catch (Traits.TraitException ex)
            {
                Debug.LogException(ex);
                // On the server the trait error message is also shown as NPC text at the item
                // sprite.
                if (NetworkServer.active)
                {
                    NPCTextManager.Instance.CreateNPCText(
                        Item.itemSpriteTransform.position, new LanguageNetworkString(ex.Message), 1f
                    );
                }
            }
        }

        // The holder itself is told about the hold last, after modifiers and traits are in place.
        e.ItemHolder.Hold(item);
    }

    /// <summary>
    /// Reverses OnHold: smash listener, traits, stat modifiers, then the holder's UnHold.
    /// </summary>
    protected virtual void OnUnHold(object sender, ItemEventArgs e)
    {
        if (_eventCount[nameof(Item.OnServerUnHoldEvent)] > 0)
        {
            return;
        }

        Item item = (Item)sender;
        // Sorting order resets even when there is no holder.
        item.SortingGroup.sortingOrder = 0;

        if (e.ItemHolder == null)
        {
            return;
        }

        if (e.ItemHolder.CurrentEntity != null)
        {
            if (e.ItemHolder.CurrentEntity is Player player)
            {
                // Must mirror the += in OnHold. Trait removal errors are ignored so unholding
                // always finishes.
                player.Attack.OnSmashEvent -= HandleSmash;
                List<Traits.TraitInitializer> traitInitializers = item.TraitInitializers;
                if (traitInitializers != null && traitInitializers.Count > 0)
                {
                    foreach (Traits.TraitInitializer initializer in item.TraitInitializers)
                    {
                        try
                        {
                            player.TraitHolder.RemoveTrait(initializer.Trait);
                        }
                        catch (Traits.TraitException)
                        {
                            // Ignore trait removal exceptions when unholding
                        }
                    }
                }
            }
        }

        // Removes every stat modifier this component added, whatever the stat.
        e.ItemHolder.CurrentEntity?.Stat.RemoveStatModifiersFromSource(this);
        e.ItemHolder.UnHold(item);
    }

    /// <summary>
    /// When a holder exists it releases the item before the item is destroyed. Without one, the
    /// item is destroyed directly.
    /// </summary>
    protected virtual void OnRemove(object sender, ItemEventArgs e)
    {
        if (_eventCount[nameof(Item.OnRemoveEvent)] > 0)
        {
            return;
        }

        Item item = (Item)sender;
        ItemHolder player = e.ItemHolder;
        if (player != null)
        {
            if (item == null)
            {
                Debug.LogError("Item is null");
                return;
            }

            item.RemoveBeingHold(player);
        }

        item.Destroy();
    }

    /// <summary>
    /// Moves Mirror client authority to follow the item's holder. This runs only on the server and
    /// only for spawned objects.
    /// </summary>
    protected virtual void OnHolderChanged(object sender, ItemEventArgs e)
    {
        if (_eventCount[nameof(Item.OnHolderChangedEvent)] > 0)
        {
            return;
        }

        ItemHolder player = e.ItemHolder;
        if (netIdentity.netId == 0)
        {
            return;
        }

        if (NetworkServer.active == false)
        {
            return;
        }

        // Without a holder, no client owns the item.
        if (player == null)
        {
            netIdentity.RemoveClientAuthority();
            return;
        }

        // Authority is removed first because Mirror refuses to assign authority to an object that
        // already has another owner. A holder with no client connection leaves authority
        // unchanged.
        if (player.connectionToClient != null)
        {
            netIdentity.RemoveClientAuthority();
            netIdentity.AssignClientAuthority(player.connectionToClient);
        }
    }

    /// <summary>
    /// Runs the whole unhold path, including its own subscriber check and any override, before the
    /// holder drops its reference.
    /// </summary>
    protected virtual void OnRemoveBeingHold(object sender, ItemEventArgs e)
    {
        if (_eventCount[nameof(Item.OnRemoveBeingHoldEvent)] > 0)
        {
            return;
        }

        Item item = (Item)sender;
        OnUnHold(sender, e);
        e.ItemHolder?.RemoveBeingHold(item);
    }

    /// <summary>
    /// Hover turns the outline on, and leaving turns it off.
    /// </summary>
    protected virtual void OnHoveredChanged(object sender, HoveredStateChangedEventArgs e)
    {
        if (_eventCount[nameof(Item.OnHoveredChangedEvent)] > 0)
        {
            return;
        }

        SetOutline(e.IsHovered);
    }

    /// <summary>
    /// Hands an eaten item to the holder. A null item is logged and ignored.
    /// </summary>
    protected virtual void OnEat(object sender, ItemEventArgs e)
    {
        if (_eventCount[nameof(Item.OnEatEvent)] > 0)
        {
            return;
        }

        Item item = (Item)sender;
        ItemHolder player = e.ItemHolder;
        if (item == null)
        {
            Debug.LogError("Item is null");
            return;
        }

        player.OnEat(item);
    }
}
