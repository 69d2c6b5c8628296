/*
 * Lets a living entity hold one item at a time over Mirror networking, and lets the owning client
 * predict pickup, drop and throw before the server confirms them. The server assigns HoldingItem,
 * which sends an RPC so every client runs UpdateHoldItemState; the owner's Predict*WithId methods
 * first record a PendingAction chained to the previous prediction and change the visuals at once.
 * Server confirmations clear pending entries. A rejection through TargetRejectPrediction, or a
 * 2-second timeout, rolls back that prediction and every prediction chained after it, newest
 * first. _visualItem marks the item parented to HoldParent, and LateNetworkUpdate pins it there
 * each late network update. Eating checks and applies the item's traits to the player, then
 * removes the item.
 */
using System;
using System.Collections.Generic;
using _02.Scripts;
using _02.Scripts.General;
using Cysharp.Threading.Tasks;
using Data;
using DG.Tweening;
using CyvaVan.Util;
using CyvaVan.Util.Preset;
using Items;
using Traits;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;
using Utils;
using ZLinq;
using ZString = Cysharp.Text.ZString;

/// <summary>
/// Pool despawn and OnDestroy both go through OnDespawned, so a holder that leaves the scene
/// releases whatever it holds.
/// </summary>
public class ItemHolder : LivingEntityComponent, IPoolDespawn
{
    public event EventHandler<ItemEventArgs> OnPickupEvent;
    /// <summary>
    /// Raised on each client by OnDropInternal, both when the owner's predicted drop is confirmed
    /// and when a remote drop arrives.
    /// </summary>
    public event EventHandler<ItemEventArgs> OnClientDropEvent;
    public event EventHandler<ThrowItemEventArgs> OnThrowEvent;
    public event EventHandler<ItemEventArgs> OnThrowStartEvent;
    public event EventHandler<ItemEventArgs> OnThrowStopEvent;
    public event EventHandler<ItemEventArgs> OnHoldEvent;
    public event EventHandler<ItemEventArgs> OnClientHoldEvent;
    /// <summary>
    /// Raised only on the server by UnHold; clients get the matching OnClientUnHoldEvent through
    /// RpcOnClientUnHold.
    /// </summary>
    public event EventHandler<ItemEventArgs> OnServerUnHoldEvent;
    public event EventHandler<ItemEventArgs> OnClientUnHoldEvent;
    public event EventHandler<ItemEventArgs> OnRemoveBeingHoldEvent;
    /// <summary>
    /// Fires from OnHoldItemChanged whenever the confirmed held item changes locally, including the
    /// join-time sync, whereas OnRealHoldItemChangedEvent fires only when the server calls its RPC.
    /// </summary>
    public event EventHandler<HoldItemChangedEventArgs> OnHoldItemChangedEvent;
    public event EventHandler<HoldItemChangedEventArgs> OnRealHoldItemChangedEvent;
    public event EventHandler<ItemEventArgs> OnEatEvent;
    public event EventHandler<ItemEventArgs> OnStartEatEvent;
    public event EventHandler<ItemEventArgs> OnCancelEatEvent;

    /// <summary>
    /// These are plain delegate fields, not events. RegisterItemEvents combines their current value
    /// into the held item's OnSmash and OnGroundedEvent, so handlers must be assigned before an
    /// item becomes held to reach that item.
    /// </summary>
    public EventHandler<ItemEventArgs> OnGroundedEvent;
    public EventHandler<ItemEventArgs> OnUseEvent;
    public EventHandler<ThrowItemHitEntityEventArgs> OnThrowItemHitted;
    
    /// <summary>
    /// Peak height of a throw arc as a fraction of throw distance: a 5-unit throw rises 1.5 units.
    /// </summary>
    public const float JumpHeight = 0.3f;
    
    public enum ActionType
    {
        Pickup,
        Drop,
        Throw
    }
    
    /// <summary>
    /// One unconfirmed client prediction. ParentPredictionId points at the prediction made just
    /// before it, forming a chain that rollback walks. TargetPosition is filled only for throws.
    /// </summary>
    private struct PendingAction
    {
        public ActionType Type;
        public Item Item;
        public Vector3 TargetPosition;
        public float Timestamp;
        public NetworkUuid? ParentPredictionId;
    }
    
    /// <summary>
    /// Keyed by prediction id. It is only filled on the owning client, because every Predict*WithId
    /// method returns early when the object is not owned.
    /// </summary>
    private readonly Dictionary<NetworkUuid, PendingAction> _pendingActions =
        new Dictionary<NetworkUuid, PendingAction>();
    
    // Holder
    [FormerlySerializedAs("_holdParent")] [SerializeField]
    private Transform holdParent;
    /// <summary>
    /// The setter refreshes the cached SpriteRenderer so that sorting order is read from the new
    /// parent.
    /// </summary>
    public Transform HoldParent
    {
        get => holdParent;
        set
        {
            holdParent = value;
            if (holdParent)
            {
                _spriteRenderer = HoldParent.GetComponent<SpriteRenderer>();
            }
        }
    }
    /// <summary>
    /// Fetches from HoldParent when nothing has been cached yet.
    /// </summary>
    private SpriteRenderer SpriteRenderer => _spriteRenderer ?? 
        (_spriteRenderer = HoldParent.GetComponent<SpriteRenderer>());
    
    /// <summary>
    /// Base flight speed in units per second, scaled by the item's GravityFactor in OnThrowAsync.
    /// </summary>
    [SerializeField] private float throwSpeed = 10;
    public float ThrowSpeed => throwSpeed;
    // item pickup protect order problem
    public bool IsCanPickUp { get; set; } = true;
    
    /// <summary>
    /// When false, LateNetworkUpdate stops pinning the shown item and ApplyDropVisuals skips the
    /// drop animation.
    /// </summary>
    [FormerlySerializedAs("FixHoldingItem")] [SyncVar] public bool fixHoldingItem = true;

    public bool NetworkfixHoldingItem { get => fixHoldingItem; set => fixHoldingItem = value; }
    
    /// <summary>
    /// _holdingItem is the server-confirmed item. _visualItem is the item actually parented under
    /// HoldParent, which can differ from it while predictions are pending.
    /// </summary>
    private Item _holdingItem;
    private Item _visualItem;
    public Item HoldingItem
    {
        get => _holdingItem;
        // The early return on equality prevents duplicate RPCs. On the server the field is
        // assigned before the RPC, and each client, including a host, then runs
        // UpdateHoldItemState with the old and new values. Off the server the transition runs
        // locally and at once.
        set
        {
            if (_holdingItem == value) return;
            Item oldValue = _holdingItem;
            _holdingItem = value;
            
            if (NetworkServer.active)
            {
                RpcHoldItemChanged(oldValue, value);
            }
            else
            {
                UpdateHoldItemState(oldValue, value);
            }
        }
    }
    
    [ClientRpc]
    private void RpcHoldItemChanged(Item oldValue, Item newValue)
    {
        UpdateHoldItemState(oldValue, newValue);
    }
    
    public virtual bool IsHoldingItem => HoldingItem != null;
    
    public Item PredictedItem { get; private set; }
    
    /// <summary>
    /// What the owner should treat as held: a predicted pickup wins, a pending drop means nothing,
    /// and otherwise the confirmed item. Example: confirmed A with a drop predicted gives null;
    /// predicted B gives B whatever is confirmed.
    /// </summary>
    public Item ComputedItem 
    {
        get
        {
            if (PredictedItem) return PredictedItem;
            if (IsPredicting(ActionType.Drop)) return null;
            return HoldingItem;
        }
    }
    
    /// <summary>
    /// True only during the frame in which PredictPickupWithId ran.
    /// </summary>
    public bool JustPickedUp => Time.frameCount == _justPickedUpFrame;
    private int _justPickedUpFrame = -1;
    
    /// <summary>
    /// Linear scan of the pending actions; a null item matches any pending action of the given
    /// type.
    /// </summary>
    public bool IsPredicting(ActionType type, Item item = null)
    {
        foreach (var pending in _pendingActions.Values)
        {
            if (pending.Type != type) continue;
            if (item == null || pending.Item == item) return true;
        }
        return false;
    }
    
    /// <summary>
    /// Copied onto an item's IsShadowVisible when it is shown as held.
    /// </summary>
    public bool IsShowShadow;

    private SpriteRenderer _spriteRenderer;
    
    /// <summary>
    /// Id of the latest prediction, which becomes the parent of the next one. It is cleared only
    /// when that prediction is rolled back.
    /// </summary>
    private NetworkUuid? _lastPredictionId;
    
    /// <summary>
    /// When true, RegisterItemEvents does not make a held LivingEntity item invincible.
    /// </summary>
    public bool IsSearchAbleHolder;

    protected override void Awake()
    {
        base.Awake();
        
        if (holdParent)
        {
            _spriteRenderer = HoldParent.GetComponent<SpriteRenderer>();
        }
    }

    private void OnEnable()
    {
        // Subscribed while enabled and removed in OnDisable, so a disabled holder stops pinning
        // its item.
        CustomGameLoop.OnLateNetworkUpdate += LateNetworkUpdate;
    }
    
    private void OnDisable()
    {
        CustomGameLoop.OnLateNetworkUpdate -= LateNetworkUpdate;
    }
    
    /// <summary>
    /// Runs on the server. It sends nothing for ids that are not IsOwned, or when the object has no
    /// client connection.
    /// </summary>
    [Server]
    public void TargetRejectPrediction(NetworkUuid predictionId, ActionType actionType)
    {
        if (!predictionId.IsOwned) return;
        var conn = netIdentity.connectionToClient;
        if (conn == null) return;
        
        TargetRejectPredictionImpl(conn, predictionId, actionType);
    }
    
    [TargetRpc]
    private void TargetRejectPredictionImpl(NetworkConnection target, NetworkUuid predictionId, ActionType actionType)
    {
        // Ids already confirmed, timed out or rolled back are no longer in the dictionary, so a
        // late rejection is ignored.
        if (!_pendingActions.ContainsKey(predictionId)) return;
        
        RollbackPredictionChain(predictionId);
    }
    
    /// <summary>
    /// Dependents are collected depth-first, parents before children, and undone in reverse so that
    /// the newest visual change is reverted first. Example: pickup P1, drop D2 (parent P1), throw
    /// T3 (parent D2); rejecting P1 collects [P1, D2, T3] and undoes T3, D2, then P1.
    /// </summary>
    private void RollbackPredictionChain(NetworkUuid rejectedPredictionId)
    {
        var toRollback = new List<NetworkUuid>();
        CollectDependentPredictions(rejectedPredictionId, toRollback);
        
        for (int i = toRollback.Count - 1; i >= 0; i--)
        {
            var predId = toRollback[i];
            if (_pendingActions.TryGetValue(predId, out var action))
            {
                RollbackSinglePrediction(predId, action);
                _pendingActions.Remove(predId);
                // The next prediction must not take a rolled-back id as its parent.
                if (_lastPredictionId.HasValue && _lastPredictionId.Value.Equals(predId))
                {
                    _lastPredictionId = null;
                }
            }
        }
    }
    
    /// <summary>
    /// Adds the id even when it is no longer pending; the rollback loop skips such ids through
    /// TryGetValue. The Contains check keeps each id once.
    /// </summary>
    private void CollectDependentPredictions(NetworkUuid predictionId, List<NetworkUuid> result)
    {
        if (!result.Contains(predictionId))
        {
            result.Add(predictionId);
        }
        
        foreach (var kvp in _pendingActions)
        {
            if (kvp.Value.ParentPredictionId.HasValue && kvp.Value.ParentPredictionId.Value.Equals(predictionId))
            {
                CollectDependentPredictions(kvp.Key, result);
            }
        }
    }
    
    private void RollbackSinglePrediction(NetworkUuid predictionId, PendingAction action)
    {
        switch (action.Type)
        {
            case ActionType.Pickup:
                // If the server did not give this holder the item and it is still shown, it is put
                // back into the world.
                if (action.Item && action.Item.Holder != this && _visualItem == action.Item)
                {
                    ApplyDropVisuals(action.Item);
                }
                // Only when the rolled-back pickup is still the current prediction is the hold
                // state undone: weapon-hold rollback or an unhold event, the hold animation reset,
                // and the confirmed item shown again.
                if (PredictedItem == action.Item)
                {
                    if (PredictedItem.EventBehaviour is WeaponItemEvent weaponEvent)
                    {
                        weaponEvent.RollbackWeaponHold(this);
                    }
                    else
                    {
                        OnClientUnHoldEvent?.Invoke(this, new ItemEventArgs(PredictedItem, this));
                    }
                    PredictedItem = null;
                    if (CurrentEntity is Player p)
                    {
                        p.GetComponent<PlayerAnimation>()?.ClientHoldAnimation(false);
                    }
                    
                    RestoreHoldingItemVisuals();
                }
                else if (action.Item)
                {
                    if (action.Item.EventBehaviour is WeaponItemEvent weaponEvt)
                    {
                        weaponEvt.RollbackWeaponHold(this);
                    }
                }
                break;
                
            case ActionType.Drop:
                // Shows the item again when no item is confirmed as held or it is the confirmed item.
                if (action.Item && (_holdingItem == null || _holdingItem == action.Item))
                {
                    ApplyPickupVisuals(action.Item);
                    // A weapon hold is predicted again only when nothing is confirmed as held; a
                    // confirmed weapon keeps its own hold state.
                    if (_holdingItem == null && action.Item.EventBehaviour is WeaponItemEvent weaponEvent)
                    {
                        weaponEvent.PredictWeaponHold(action.Item, this);
                    }
                }
                break;
                
            case ActionType.Throw:
                // Shows the item in hand again and cancels the player's throw state and animation,
                // under the same confirmed-item condition as a drop.
                if (action.Item && (_holdingItem == null || _holdingItem == action.Item))
                {
                    ApplyPickupVisuals(action.Item);
                    if (CurrentEntity is Player p)
                    {
                        p.PlayerThrow.OnThrowRollback();
                        var anim = p.GetComponent<PlayerAnimation>();
                        if (anim)
                        {
                            anim.CancelThrow();
                        }
                    }
                }
                break;
        }
    }
    
    private void LateNetworkUpdate()
    {
        if (!_visualItem || !fixHoldingItem) return;
        var holdItem = _visualItem;
        
        // While a throw is predicted, the flight tweens own the item's transform, so pinning would
        // fight them.
        if (IsPredicting(ActionType.Throw, holdItem)) return;
        // The item already belongs to another holder; this holder must not move it.
        if (holdItem.Holder != null && holdItem.Holder != this) return;

        if (holdItem.SortingGroup && SpriteRenderer)
        {
            holdItem.SortingGroup.sortingOrder = SpriteRenderer.sortingOrder;
        }
        
        // The item root takes the hold parent's x at the holder's own y with z 0, while the sprite
        // child goes to the position that the item's event behaviour computes for HoldParent.
        var pos = holdItem.EventBehaviour.GetItemSpriteTransformPosition(HoldParent);
        holdItem.transform.localRotation = holdItem.itemSpriteTransformRotateOffset;
        holdItem.transform.position = new Vector3(pos.x, transform.position.y, 0);
        holdItem.itemSpriteTransform.position = pos;
    }

    private void UpdateHoldItemState(Item oldValue, Item newValue)
    {
        // Taken before any pending entries are cleared, because later branches remove the throw
        // entry this depends on.
        bool isOldPredictingThrow = oldValue != null && IsPredicting(ActionType.Throw, oldValue);
        bool isNewValueChanged = oldValue != newValue;
        
        // 호스트 수신
        if (newValue)
        {
            // A confirmed pickup settles any pending pickup of that item, including on a host,
            // where the server assignment and the local prediction meet.
            ClearPendingActions(ActionType.Pickup, newValue);
        }
        
        // 로컬 예측된 픽업인지 확인
        if (PredictedItem != null)
        {
            // 예측된 아이템과 일치
            if (PredictedItem == newValue)
            {
                ClearPendingActions(ActionType.Pickup, PredictedItem);
                PredictedItem = null;
                _holdingItem = newValue;
                OnHoldItemChanged(oldValue, newValue);
                return;
            }
            // 못 주웠어요
            // 다른 아이템 드랍됨 (예측된 아이템 주우려는 시도 거부)
            else if (newValue == null)
            {
                // The predicted pickup stays pending, with its visuals intact, until confirmation,
                // rejection or timeout; only drop and throw entries for the old item are settled.
                if (IsPredicting(ActionType.Drop) && oldValue != null)
                {
                    ClearPendingActions(ActionType.Drop, oldValue);
                }
                
                if (isOldPredictingThrow && oldValue != null)
                {
                    ClearPendingActions(ActionType.Throw, oldValue);
                }
                
                _holdingItem = newValue;
                OnHoldItemChanged(oldValue, newValue);
                return;
            }
            // 예측 드랍 이후 줍줍 해서 다른 무기를 들었을 경우 해당 무기의 예측 비주얼 클리어.
            else
            {
                // 예측은 주웠는데 못 주웠을 때
                ApplyDropVisuals(PredictedItem);
                PredictedItem = null;
            }
        }
        
        // 드랍 예측 중에 아이템을 줍는 경우
        // 판정이 서버 로컬 클라 순서라서 클라에서 예측 드랍이 되는 상황
        // 현재 줍기가 실패하는 부분
        if (IsPredicting(ActionType.Drop) && newValue == null)
        {
            // Drop visuals were already applied when predicting, so the entry is cleared without
            // animating again.
            if (oldValue != null)
            {
                ClearPendingActions(ActionType.Drop, oldValue);
            }
            
            _holdingItem = newValue;
            OnHoldItemChanged(oldValue, newValue);
            return;
        }
        
        if (IsPredicting(ActionType.Drop) && newValue != null)
        {
            // A drop is pending but the server reports an item held, so that item is shown again.
            ApplyPickupVisuals(newValue);
        }
        
        if (oldValue != newValue)
        {
            // An item mid-throw or about to be removed gets no drop animation. The owner, or a
            // client that shows the item, animates the drop; other clients only hand position back
            // to network sync.
            if (oldValue && !oldValue.IsWillRemove && !isOldPredictingThrow)
            {
                if (isOwned || _visualItem == oldValue)
                {
                    ApplyDropVisuals(oldValue);
                }
                else
                {
                    oldValue.SetNetworkTransformEnabled(true, this);
                }
            }
            else if (oldValue && oldValue.IsWillRemove)
            {
                if (_visualItem == oldValue)
                {
                    _visualItem = null;
                }
            }
            
            // Only the owner shows the new item here; other clients show it when OnPickUpInternal
            // runs for the confirmed item. An item with a pending throw is left to its flight.
            if (isOwned && newValue && !IsPredicting(ActionType.Throw, newValue))
            {
                ApplyPickupVisuals(newValue);
            }
        }
        
        // Once the hold moves away from an item whose throw was predicted, that throw counts as
        // confirmed.
        if (isNewValueChanged && isOldPredictingThrow && oldValue != null)
        {
            ClearPendingActions(ActionType.Throw, oldValue);
        }
        
        if (oldValue)
        {
            // Returns the item to sorting order 0, because LateNetworkUpdate no longer copies the
            // holder's order onto it.
            oldValue.SortingGroup.sortingOrder = 0;
        }
        
        // Needed on the client path; on the server the setter has already stored the same value.
        _holdingItem = newValue;
        
        OnHoldItemChanged(oldValue, newValue);
    }
    
    /// <summary>
    /// Removes every entry matching both type and item, and attaches each removed entry's children
    /// to its parent so that chains stay linked. Example: P1 ← D2 ← T3; clearing D2 makes T3's
    /// parent P1, so rejecting P1 still rolls back T3.
    /// </summary>
    private void ClearPendingActions(ActionType type, Item item)
    {
        if (!item) return;
        
        // Keys are collected first because removing from a Dictionary while enumerating it throws.
        var keysToRemove = new List<NetworkUuid>();
        foreach (var kvp in _pendingActions)
        {
            if (kvp.Value.Type == type && kvp.Value.Item == item)
            {
                keysToRemove.Add(kvp.Key);
            }
        }
        
        foreach (var key in keysToRemove)
        {
            var currentAction = _pendingActions[key];
            
            var childrenToUpdate = new List<(NetworkUuid, PendingAction)>();
            foreach (var kvp in _pendingActions)
            {
                if (kvp.Value.ParentPredictionId.HasValue && kvp.Value.ParentPredictionId.Value.Equals(key))
                {
                    var updatedAction = kvp.Value;
                    updatedAction.ParentPredictionId = currentAction.ParentPredictionId;
                    childrenToUpdate.Add((kvp.Key, updatedAction));
                }
            }
            
            // Children are written back only after enumeration ends, for the same reason.
            foreach (var (childKey, updatedAction) in childrenToUpdate)
            {
                _pendingActions[childKey] = updatedAction;
            }
            
            _pendingActions.Remove(key);
        }
    }
    
    public override void OnStartClient()
    {
        base.OnStartClient();
        // Asks the server for the current held item so that a client that starts late sees what is
        // already held.
        CmdSyncRequest();
    }

    /// <summary>
    /// Any client may call this; the server answers only the asking connection, and only when
    /// something is held.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdSyncRequest(NetworkConnectionToClient sender = null)
    {
        if (HoldingItem)
        {
            TargetSyncRequest(sender, new SyncData { Item = HoldingItem });
        }
    }
    
    [TargetRpc]
    private void TargetSyncRequest(NetworkConnectionToClient target, SyncData syncData)
    {
        // Sets the state directly, without drop or pickup transitions, and parents the item at
        // zero local offset with its rotation reset.
        _holdingItem = syncData.Item;
        OnHoldItemChanged(null, _holdingItem);

        if (!_holdingItem) return;
        _visualItem = _holdingItem;
        HoldParent.gameObject.SetActive(true);
        _holdingItem.SetNetworkTransformEnabled(false, this);
        _holdingItem.transform.SetParent(HoldParent, true);
        SetItemScaleOne(_holdingItem);
        _holdingItem.transform.SetLocalPosX(0);
        _holdingItem.transform.SetLocalPosY(0);
        _holdingItem.transform.localRotation = Quaternion.identity;
        _holdingItem.ResetItemRotation();
    }

    private struct SyncData
    {
        public Item Item;
    }

    /// <summary>
    /// Always raises the change event, moves item event subscriptions from the old item to the new
    /// one, and on the local player swaps the control guides shown for drop, eat and throw.
    /// </summary>
    private void OnHoldItemChanged(Item oldValue, Item newValue)
    {
        OnHoldItemChangedEvent?.Invoke(this, new HoldItemChangedEventArgs(oldValue, newValue));
        
        if (oldValue)
        {
            UnregisterItemEvents(oldValue);
            
            if (isLocalPlayer)
            {
                ControlGuide.RemoveGuide(Controls.Instance.Player.Drop, "Settings_ControlDrop_Keyboard");
                if (oldValue.Data.Interaction.IsEatable)
                {
                    ControlGuide.RemoveGuide(Controls.Instance.Player.Eat, "Settings_ControlEat_Keyboard");
                }
                ControlGuide.RemoveGuide(Controls.Instance.Player.ThrowCharge, "Settings_ControlThrow_Keyboard");
                ControlGuide.RemoveGuide(Controls.Instance.Player.Attack, "Settings_ControlThrowCancel_Keyboard");
            }
        }
        if (!newValue) return;
        
        RegisterItemEvents(newValue);

        if (!isLocalPlayer) return;
        
        ControlGuide.AddGuide(Controls.Instance.Player.Drop, "Settings_ControlDrop_Keyboard");
        if (newValue.Data.Interaction.IsEatable)
        {
            ControlGuide.AddGuide(Controls.Instance.Player.Eat, "Settings_ControlEat_Keyboard");
        }
        ControlGuide.AddGuide(Controls.Instance.Player.ThrowCharge, "Settings_ControlThrow_Keyboard");
    }

    public NetworkUuid PredictPickupWithId(Item item)
    {
        // default is returned whenever nothing is predicted; callers receive that instead of a
        // tracked id.
        if (!item) return default;
        
        // 호스트 무한 요청 수정
        if (!netIdentity.isOwned) return default;
        
        var predictionId = NetworkUuid.Generate();
        _pendingActions[predictionId] = new PendingAction
        {
            Type = ActionType.Pickup,
            Item = item,
            Timestamp = Time.time,
            ParentPredictionId = _lastPredictionId
        };
        _lastPredictionId = predictionId;
        
        // The confirmed item is put down visually while the predicted one is shown; rollback
        // restores it through RestoreHoldingItemVisuals.
        if (_holdingItem) ApplyDropVisuals(_holdingItem);
        PredictedItem = item;
        ApplyPickupVisuals(item);
        IsCanPickUp = true;
        _justPickedUpFrame = Time.frameCount;
        
        // If no confirmation or rejection arrives within the timeout, the pickup and everything
        // chained after it roll back.
        WaitForPredictionTimeout(predictionId, ActionType.Pickup, item).Forget();
        
        return predictionId;
    }

    private async UniTaskVoid WaitForPredictionTimeout(NetworkUuid predictionId, ActionType actionType, Item item)
    {
        // Waits 2 seconds of scaled game time and is cancelled when this component is destroyed.
        await UniTask.WaitForSeconds(2f, false,
            PlayerLoopTiming.Update, this.destroyCancellationToken);
        
        // Already settled by confirmation or rejection, so there is nothing to undo.
        if (!_pendingActions.ContainsKey(predictionId)) return;
        
        RollbackPredictionChain(predictionId);
    }
    
    public NetworkUuid PredictDropWithId()
    {
        if (!netIdentity.isOwned) return default;
        if (!PredictedItem && !_holdingItem) return default;
        
        var predictionId = NetworkUuid.Generate();
        // A predicted pickup is dropped in preference to the confirmed item.
        var itemToDrop = PredictedItem ? PredictedItem : _holdingItem;
        _pendingActions[predictionId] = new PendingAction
        {
            Type = ActionType.Drop,
            Item = itemToDrop,
            Timestamp = Time.time,
            ParentPredictionId = _lastPredictionId
        };
        _lastPredictionId = predictionId;
        
        if (itemToDrop)
        {
            ApplyDropVisuals(itemToDrop);
        }

        PredictedItem = null;
        WaitForPredictionTimeout(predictionId, ActionType.Drop, itemToDrop).Forget();
        return predictionId;
    }
    
    public NetworkUuid PredictThrowWithId(Item item, Vector3 targetPosition)
    {
        if (!item) return default;
        if (!netIdentity.isOwned) return default;
        
        var predictionId = NetworkUuid.Generate();
        _pendingActions[predictionId] = new PendingAction
        {
            Type = ActionType.Throw,
            Item = item,
            TargetPosition = targetPosition,
            Timestamp = Time.time,
            ParentPredictionId = _lastPredictionId
        };
        _lastPredictionId = predictionId;
        
        // The item is released from the hand and its flight starts locally at once;
        // OnThrowInternal skips starting it again for the owner.
        ApplyDropVisuals(item);
        OnThrowAsync(item, targetPosition).Forget();
        if (PredictedItem == item)
        {
            PredictedItem = null;
        }
        
        WaitForPredictionTimeout(predictionId, ActionType.Throw, item).Forget();
        
        return predictionId;
    }
    
    public void RestoreHoldingItemVisuals()
    {
        if (!_holdingItem) return;
        // Already shown, so it is not reparented again.
        if (_visualItem == _holdingItem) return;
        
        ApplyPickupVisuals(_holdingItem);
    }
    
    private void ApplyPickupVisuals(Item item)
    {
        if (!item) return;
        
        // Only one item can be shown in hand, so a different item that is currently shown goes
        // back to the world with network sync.
        if (_visualItem && _visualItem != item)
        {
            _visualItem.SetNetworkTransformEnabled(true, this);
            _visualItem.transform.SetParent(null, true);
            SetItemScaleOne(_visualItem);
        }

        _visualItem = item;
        
        HoldParent.gameObject.SetActive(true);
        
        item.StopDisappear();
        item.SetNetworkTransformEnabled(false, this);
        item.CancelItemTween();
        // The held item ignores pushes until DropTweenComplete clears the flag after a drop.
        item.IgnorePush = true;
        item.IsGrounded = false;
        item.IsShadowVisible = IsShowShadow;

        // Keeps world position while reparenting, then undoes the parent's scale so the item keeps
        // unit size.
        item.transform.SetParent(HoldParent, true);
        SetItemScaleOne(item);
    }
    
    private void ApplyDropVisuals(Item item)
    {
        if (!item) return;
        
        if (_visualItem == item)
        {
            _visualItem = null;
        }
        
        item.SetNetworkTransformEnabled(true, this);
        item.CancelItemTween(allowedDie: true, allowedSprite: true, allowedLocal: false);
        item.transform.SetParent(null, true);
        // HoldParent stays active only while a predicted item remains.
        HoldParent.gameObject.SetActive(PredictedItem);
        
        SetItemScaleOne(item);

        if (fixHoldingItem)
        {
            var startPos = item.EventBehaviour.GetItemSpriteTransformPosition(HoldParent);
            // Weapons start from the holder's position; other items start with their root at the
            // hold parent's x at the holder's y, and both animate the sprite down from its held
            // position.
            if (item.EventBehaviour is WeaponItemEvent)
            {
                startPos.x = transform.position.x;
                item.transform.SetPositionAndRotation(
                    transform.position, Quaternion.identity);
            }
            else
            {
                item.transform.SetPositionAndRotation(
                    new Vector3(HoldParent.position.x, transform.position.y, 0), Quaternion.identity);
            }

            item.DropSpriteTransform(startPos, () =>
            {
                DropTweenComplete(item);
            });
        }
    }

    [ClientRpc]
    public void OnPickUp(Item item)
    {
        OnPickUpInternal(item, default);
    }
    
    [ClientRpc]
    public void OnPickUp(Item item, NetworkUuid predictionId)
    {
        OnPickUpInternal(item, predictionId);
    }
    
    private void OnPickUpInternal(Item item, NetworkUuid predictionId)
    {
        if (!item || CurrentEntity.IsDead) return;
        
        // The owner is predicting a different item, so this confirmation does not replace it.
        if (isOwned && PredictedItem != null && item != PredictedItem)
        {
            return;
        }
        
        // True only on the owning client when the call carries a valid prediction id; the
        // prediction already applied the visuals and set IsCanPickUp.
        var uniqueRpcToken = isOwned && predictionId.IsValid;
        
        if (!IsPredicting(ActionType.Throw, item))
        {
            if (item == _holdingItem && !uniqueRpcToken)
            {
                // IsCanPickUp stays false while the confirmed item is reparented, and is set back
                // to true below on this path.
                IsCanPickUp = false;
                if (item.transform.parent != HoldParent || _visualItem != item)
                {
                    ApplyPickupVisuals(item);
                }
            }
        }
        
        OnPickupEvent?.Invoke(this, new ItemEventArgs(item, this));

        if (isLocalPlayer) TutorialActionTracker.MarkCompleted(TutorialAction.Pickup);
        if (!uniqueRpcToken) IsCanPickUp = true;
    }

    [ClientRpc]
    public void OnDrop(Item item)
    {
        OnDropInternal(item, default);
    }
    
    [ClientRpc]
    public void OnDrop(Item item, NetworkUuid predictionId)
    {
        OnDropInternal(item, predictionId);
    }
    
    private void OnDropInternal(Item item, NetworkUuid predictionId)
    {
        if (!item) return;

        var player = CurrentEntity as Player;

        var uniqueRpcToken = isOwned && predictionId.IsValid;
        
        // Parsed as (owned and some drop pending) or a confirmed prediction id. Drop visuals were
        // already applied by the prediction, so only the entry is cleared and the event raised.
        if (isOwned && IsPredicting(ActionType.Drop, null) || uniqueRpcToken)
        {
            ClearPendingActions(ActionType.Drop, item);
            OnClientDropEvent?.Invoke(this, new ItemEventArgs(item, this));
            IsCanPickUp = true;
            
            if (player is null) return;
            player.PlayerController.PlayerWatching.LookPos();
            return;
        }
        
        // Without a prediction, a shown item animates down; otherwise position is simply handed
        // back to network sync.
        if (_visualItem == item)
        {
            ApplyDropVisuals(item);
        }
        else
        {
            item.SetNetworkTransformEnabled(true, this);
        }

        OnClientDropEvent?.Invoke(this, new ItemEventArgs(item, this));
        IsCanPickUp = true;
        
        if (player is null) return;
        player.PlayerController.PlayerWatching.LookPos();
    }

    private static void DropTweenComplete(Item item)
    {
        item.IgnorePush = false;
        // netId 0 means the item is not spawned, so no RPC can be sent for it.
        if (NetworkServer.active && item.netId != 0)
        {
            item.RpcSyncItemSpritePosition();
        }
    }
    
    [ClientRpc]
    public void OnThrow(Item item, Vector3 targetPosition)
    {
        OnThrowInternal(item, targetPosition, default);
    }
    
    [ClientRpc]
    public void OnThrow(Item item, Vector3 targetPosition, NetworkUuid predictionId)
    {
        OnThrowInternal(item, targetPosition, predictionId);
    }
    
    private void OnThrowInternal(Item item, Vector3 targetPosition, NetworkUuid predictionId)
    {
        // Every client raises the throw event; the owner with a predicted throw skips the flight,
        // which is already running.
        OnThrowEvent?.Invoke(this, new ThrowItemEventArgs(item, this, targetPosition));
        
        if (isOwned && IsPredicting(ActionType.Throw, item)) return;
        
        if (_visualItem == item)
        {
            _visualItem = null;
        }

        OnThrowAsync(item, targetPosition).Forget();
    }

    [ClientRpc]
    public void OnThrowStart(Item item)
    {
        OnThrowStartEvent?.Invoke(this, new ItemEventArgs(item, this));
    }

    [ClientRpc]
    public void OnThrowStop(Item item)
    {
        OnThrowStopEvent?.Invoke(this, new ItemEventArgs(item, this));
    }
    
    /// <summary>
    /// Makes the item's world scale about 1 by inverting the parent's lossyScale. Example: parent
    /// scale (2, 0.5, 1) gives local scale (0.5, 2, 1).
    /// </summary>
    public static void SetItemScaleOne(Item item)
    {
        var t = item.transform;
        if (t.parent)
        {
            var parentScale = t.parent.lossyScale;
            parentScale.x = 1 / parentScale.x;
            parentScale.y = 1 / parentScale.y;
            parentScale.z = 1 / parentScale.z;
            t.localScale = parentScale;
        }
        else
        {
            t.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// Flies the item in a straight line to the target while its sprite rises and falls, then
    /// grounds it on the server. Example: distance 7.5 gives (int)(7.5/3) = 2 turns, so 720
    /// degrees, negative when the target is not to the left; height 2.25; with GravityFactor 1,
    /// time 0.75 s.
    /// </summary>
    public async UniTask OnThrowAsync(Item item, Vector3 targetPosition)
    {
        if (!item || CurrentEntity.IsDead) return;
        
        item.CancelItemTween(allowedDie: false, allowedSprite: true, allowedLocal: false);
        item.IsGrounded = false;
        item.SetNetworkTransformEnabled(false, this);

        // The item's own token cancels every tween in this flight when the item's tweens are
        // cancelled elsewhere.
        var cancelToken = item.TweenCts;
        IsCanPickUp = true;

        try
        {
            var dir = targetPosition - item.itemSpriteTransform.position;
            float distance = dir.magnitude;
            var rotate = 360 * (dir.x < 0 ? 1 : -1) * (int)(distance / 3f);
            var height = distance * JumpHeight;
            var speed = throwSpeed;
            speed *= item.GravityFactor;
            var time = distance / speed;

            item.ThrowDirection = dir.normalized;
            item.transform.SetParent(null, true);
            
            item.itemSpriteTransform.localRotation = item.itemSpriteTransformRotateOffset;
            SetItemScaleOne(item);
            
            // 무기면 piStar에 달고 오니까 제외시킴.
            if (distance > 2.5f && item.id != "Item_Mjolnir")
            {
                item.itemSpriteTransform.DORotate(new Vector3(0f, 0f, rotate), time, RotateMode.LocalAxisAdd).SetEase(Ease.OutSine)
                    .OnComplete(() =>
                    {
                        item.itemSpriteTransform.localRotation = item.itemSpriteTransformRotateOffset;
                    }).WithCancellation(cancelToken);
            }

            item.transform.rotation = Quaternion.identity;
            
            item.itemSpriteTransform.position = item.EventBehaviour.GetItemSpriteTransformPosition(HoldParent);
            
            item.transform.DOMove(targetPosition, time, false)
                .SetEase(Ease.Linear).WithCancellation(cancelToken);

            var startPosY = item.itemSpriteTransform.localPosition.y;
            bool offsetYSet = false;
            var offsetY = -1f;

            // Rises by height over half the time and comes back on the yoyo, so both loops take
            // the full flight time.
            var yTween = DOTween.To(() => item.itemSpriteTransform.localPosition, x => item.itemSpriteTransform.localPosition = x,
                        new Vector3(0, height, 0), time / 2)
                    .SetOptions(AxisConstraint.Y, false).SetRelative().SetEase(Ease.OutQuad).SetLoops(2, LoopType.Yoyo)
                    .OnStart(() => startPosY = item.itemSpriteTransform.localPosition.y);
            
            await yTween.OnUpdate(() =>
            {
                if (!offsetYSet)
                {
                    offsetYSet = true;
                    offsetY = item.itemSpriteTransformOffset.y - startPosY;
                }

                var v = item.itemSpriteTransform.localPosition;
                // Adds a correction that eases from 0 to offsetY as the tween progresses, so the
                // sprite ends at its resting offset and not at its starting height.
                item.itemSpriteTransform.localPosition = new Vector3(0, v.y + DOVirtual.EasedValue(0, offsetY, yTween.ElapsedPercentage(), Ease.OutQuad), 0);
            }).WithCancellation(cancelToken);
            
            // Only the server grounds the item, and only if no holder took it during the flight.
            if (NetworkServer.active && !item.Holder && !cancelToken.IsCancellationRequested)
            {
                if (item.TryGetComponent<NetworkTransformBase>(out var networkTransform))
                {
                    item.SetNetworkTransformEnabled(true, this);
                }

                item.Grounded(this);
            }
        }
        finally
        {
            // Network sync is restored whether the flight completes, is cancelled or throws.
            item.SetNetworkTransformEnabled(true, this);
        }
    }
    
    public void RemoveBeingHold(Item item)
    {
        OnRemoveBeingHoldEvent?.Invoke(this, new ItemEventArgs(item, this));
    }

    /// <summary>
    /// Raises the event on this side, then forwards it to all clients.
    /// </summary>
    public void Hold(Item item)
    {
        OnHoldEvent?.Invoke(this, new ItemEventArgs(item, this));
        RpcOnClientHold(item, this);
    }
    
    [ClientRpc]
    private void RpcOnClientHold(Item item, ItemHolder itemHolder)
    {
        OnClientHoldEvent?.Invoke(itemHolder, new ItemEventArgs(item, itemHolder));
    }
    
    [Server]
    public void UnHold(Item item)
    {
        OnServerUnHoldEvent?.Invoke(this, new ItemEventArgs(item, this));
        RpcOnClientUnHold(item, this);
    }
    
    [ClientRpc]
    private void RpcOnClientUnHold(Item item, ItemHolder itemHolder)
    {
        if (!item) return;
        OnClientUnHoldEvent?.Invoke(itemHolder, new ItemEventArgs(item, itemHolder));
    }
    
    private void RegisterItemEvents(Item item)
    {
        // Adds the holder's delegate values to the item; UnregisterItemEvents removes them when
        // the item stops being held.
        item.OnSmash += OnUseEvent;
        item.OnGroundedEvent += OnGroundedEvent;

        if (IsSearchAbleHolder) return;
        // 여기 구린데...
        if (item.TryGetComponent<LivingEntity>(out LivingEntity livingEntity))
        {
            // A held LivingEntity item cannot take damage while held, except under a searchable
            // holder.
            livingEntity.IsInvincible = true;
        }
    }
    
    private void UnregisterItemEvents(Item item)
    {
        item.OnSmash -= OnUseEvent;
        item.OnGroundedEvent -= OnGroundedEvent;
        // Invincibility is cleared even for searchable holders, which never set it.
        if (item.TryGetComponent<LivingEntity>(out LivingEntity livingEntity))
        {
            livingEntity.IsInvincible = false;
        }
    }
    
    public void Eat()
    {
        if (!IsHoldingItem) return;
        HoldingItem.Eat(this);
    }
    
    public void OnEat(Item item)
    {
        if (CurrentEntity.IsDead) return;
        
        Player player = CurrentEntity as Player;
        
        if (player)
        {
            // The eat score is counted before the trait checks, so a refused eat still scores.
            GameStatistic.AddScore(player, StatisticType.Eat, 1);
        }
        
        if (!player) return;
        
        // A refused eat throws with a message key, which is shown as NPC text, and the item is
        // dropped without being consumed.
        try
        {
            CheckTraitConditions(player, item);
            ApplyTraits(player, item);
        }
        catch (OperationCanceledException e)
        {
            NPCTextManager.Instance.CreateNPCText(transform.position, new LanguageNetworkString(e.Message), 1f, NPCTextType.Normal);
            item.Drop();
            return;
        }
        catch (Traits.TraitException e)
        {
            NPCTextManager.Instance.CreateNPCText(transform.position, new LanguageNetworkString(e.Message), 1f, NPCTextType.Normal);
            item.Drop();
            return;
        }
        
        // Only non-instant trait ids are collected for the statistic.
        string[] updatedTraitIds = item.TraitInitializers
            .Where(x => x.Trait != null && x.Trait.Data.Rank != Rank.Instant)
            .Select(x => x.Trait.Data.Id)
            .ToArray();
        
        string weaponRank = item.Data.Type.HasFlag(ItemType.Weapon) 
                            && item.TryGetComponent<NetworkWeapon>(out var weapon)
            ? weapon.Data.Rank.ToString() 
            : null;
        
        StatisticCollector.Collect(
            "itemEaten",
            new
            {
                player.PlayerObjectController.PlayerId,
                item.id,
                updatedTraitIds,
                weaponRank
            }
        );
        
        // The eat RPC is sent before removal; RpcOnEat returns early on any client where the item
        // is already gone.
        item.RpcTraitAuraClear();
        RpcOnEat(item);
        item.Remove();
    }

    private static void CheckTraitConditions(Player player, Item item)
    {
        // Refuses when a non-instant temporary trait is being upgraded, or when a Dark one is
        // already permanent.
        foreach (var temporary in player.TraitHolder.TemporaryTraits)
        {
            if (player.TraitHolder.UpgradingTraitIds.Contains(temporary.Data.Id) && temporary.Data.Rank != Rank.Instant)
            {
                throw new OperationCanceledException("Script_TraitAlreadyOwned");
            }
            
            if (temporary.Data.Rank == Rank.Dark && 
                player.TraitHolder.PermanentTraits.Any(y => y.Data.Id == temporary.Data.Id))
            {
                throw new OperationCanceledException("Script_TraitAlreadyOwned");
            }
        }
        
        // New non-instant traits that cannot upgrade and are not already permanent must fit in
        // the permanent group. Example: 3 such traits with 2 slots remaining are refused; 2 are
        // allowed.
        if (player.TraitHolder.TemporaryTraits.Count(x =>
            {
                if (x.Data.Rank == Rank.Instant) return false;
                if (player.TraitHolder.CanUpdateCheck(x.Data)) return false;
                return !player.TraitHolder.PermanentTraits.Any(y => x.Data == y.Data);
            }) > player.TraitHolder.TraitGroups[(int)TraitType.Permanent].RemainingCount)
        {
            throw new OperationCanceledException("Script_TraitMaxCountExceeded");
        }
        
        // King-rank traits can only be eaten by a king.
        if (item.TraitInitializers.Any(x => x.Trait?.Data.Rank == Rank.King) && !player.IsKing)
        {
            throw new OperationCanceledException("Script_KingTrait");
        }
    }

    private static void ApplyTraits(Player player, Item item)
    {
        // Iterates a copy of the initializer list. Instant traits are taken off the player; every
        // other trait becomes permanent and shows an effect in its own color.
        foreach (var initializer in item.TraitInitializers.ToList())
        {
            var traitInstance = initializer.Trait;
            if (traitInstance == null) continue;
            
            if (traitInstance.Data.Rank == Rank.Instant)
            {
                player.TraitHolder.RemoveTrait(traitInstance);
                continue;
            }
            
            player.TraitHolder.UpdateTrait(traitInstance, TraitType.Permanent);
            NetworkSingleton<EffectManager>.Instance.CreateEffect(TraitEffect.Value, player.CenterPos, Quaternion.identity,
                traitInstance.GetTraitColor());
        }

        // The predicate always returns true, so every initializer is removed after RemoveUsedFor
        // is called on it.
        item.TraitInitializers.RemoveAll(x =>
        {
            x.RemoveUsedFor(item);
            return true;
        });
    }
    
    /// <summary>
    /// Runs only the permanent-slot count test from CheckTraitConditions; the upgrade, Dark and
    /// King checks run later in OnEat. Example: 3 qualifying traits with 2 remaining slots returns
    /// false.
    /// </summary>
    public bool IsCanEat(Item holdingItem)
    {
        if (CurrentEntity.IsDead) return false;

        Player player = CurrentEntity as Player;
        
        if (!player) return false;
        
        try
        {
            if (player.TraitHolder.TemporaryTraits.Count(x =>
                {
                    if (x.Data.Rank == Rank.Instant) return false;
                    if (player.TraitHolder.CanUpdateCheck(x.Data)) return false;
                    return !player.TraitHolder.PermanentTraits.Any(y => x.Data == y.Data);
                }) > player.TraitHolder.TraitGroups[(int)TraitType.Permanent].RemainingCount)
            {
                return false;
            }
        }
        catch (OperationCanceledException e)
        {
            // The refusal text is only shown when running as server.
            if (NetworkServer.active)
                NPCTextManager.Instance.CreateNPCText(holdingItem.itemSpriteTransform.position, new LanguageNetworkString(e.Message), NPCTextType.Normal);
            return false;
        }

        return true;
    }

    [ClientRpc]
    public void OnRealHoldItemChangedEventInvoke(Item oldValue, Item newValue)
    {
        OnRealHoldItemChangedEvent?.Invoke(this, new HoldItemChangedEventArgs(oldValue, newValue));
    }
    
    [ClientRpc]
    private void RpcOnEat(Item item)
    {
        if (CurrentEntity.IsDead) return;
        
        if (!item) return;

        foreach (var trait in item.TraitInitializers.Select(x => x.Trait))
        {
            // A null trait is not instant, so it still gets an effect, in white.
            if (trait?.Data.Rank == Rank.Instant) continue;
            NetworkSingleton<EffectManager>.Instance.CreateEffect(TraitEffect.Value, item.itemSpriteTransform.position,
                Quaternion.identity,
                trait?.GetTraitColor() ?? Color.white);
        }
        
        item.ClearTraits();
        OnEatEvent?.Invoke(this, new ItemEventArgs(item, this));

        if (isLocalPlayer) TutorialActionTracker.MarkCompleted(TutorialAction.Eat);
    }

    public void OnStartEat()
    {
        if (!IsHoldingItem) return;
        OnStartEatEvent?.Invoke(this, new ItemEventArgs(HoldingItem, this));
    }

    public void OnCancelEat()
    {
        if (!IsHoldingItem) return;
        OnCancelEatEvent?.Invoke(this, new ItemEventArgs(HoldingItem, this));
    }
        
    /// <summary>
    /// The effect prefab is loaded by its addressable key when first used and shared by all
    /// holders.
    /// </summary>
    private static readonly LazyAddressable<GameObject> TraitEffect = new LazyAddressable<GameObject>("TraitEffect");
    
    public void OnDespawned()
    {
        // The shown item is forgotten first, so nothing keeps pinning it after despawn.
        _visualItem = null;
        
        if (!IsHoldingItem) return;
        if (!HoldingItem) return;
        
        _holdingItem.SetNetworkTransformEnabled(true, this);
        // The item is unparented only while its scene is still loaded.
        if (HoldingItem.gameObject.scene.isLoaded)
        {
            HoldingItem.transform.SetParent(null, true);
        }

        // The held item is dropped only when the network client is ready.
        if (NetworkClient.ready)
        {
            HoldingItem.Drop();
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Runs the same release as a pool despawn, so a destroyed holder drops its item.
        OnDespawned();
    }
}
