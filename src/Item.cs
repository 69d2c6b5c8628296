using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using DG.Tweening;
using Mirror;
using Traits;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// An object in the world that holders pick up, hold, throw, drop, eat and smash. The server
/// decides every action and raises the matching event; ItemEventBehaviour (or a component that
/// takes the event over) carries it out. The root transform is the item's place on the ground and
/// itemSpriteTransform its drawn height above it, so a throw moves the root and arcs the sprite.
/// Events are plain delegate fields so behaviours can count their handlers.
/// </summary>
public class Item : NetworkBehaviour, IWithData<Data.Items.Item>, IPoolSpawn, IPoolDespawn
{
    /// <summary>The bare hand a player punches with when it holds nothing.</summary>
    public static readonly CyvaVan.Util.LazyAddressable<NetworkWeapon> HandItemPrefab = "Item_Hand";

    public string id;
    public Transform itemSpriteTransform;
    public Vector3 itemSpriteTransformOffset;
    public Quaternion itemSpriteTransformRotateOffset = Quaternion.identity;
    public SpriteRenderer ItemSprite;
    public List<SoundEnum> weaponSoundEffectList = new();
    [SerializeField] private float disappearTime = 30f;
    [SerializeField] private float spriteScaleOffset = 1f;
    [SerializeField] private GameObject traitPreview;
    [SerializeField] private SpriteRenderer traitPreviewIcon;

    public bool isPlayerItem;
    public bool isItemBounded = true;
    public bool isRemoveableAfterStage = true;
    public bool isVanishable;
    public bool isOnlyTrigger;
    public bool blockPickup;
    public float weight = 1f;

    public EventHandler<ItemEventArgs> OnPickupEvent;
    public EventHandler<ItemEventArgs> OnDropEvent;
    public EventHandler<ItemEventArgs> OnSmash;
    public EventHandler<ThrowItemEventArgs> OnThrowEvent;
    public EventHandler<ItemEventArgs> OnStartThrowEvent;
    public EventHandler<ItemEventArgs> OnStopThrowEvent;
    public EventHandler<ItemEventArgs> OnStartAnimationChargeEvent;
    public EventHandler<ItemEventArgs> OnStopAnimationChargeEvent;
    public EventHandler<ItemEventArgs> OnGroundedEvent;
    public EventHandler<ItemEventArgs> OnServerHoldEvent;
    public EventHandler<ItemEventArgs> OnServerUnHoldEvent;
    public EventHandler<ItemEventArgs> OnClientHoldEvent;
    public EventHandler<ItemEventArgs> OnClientUnHoldEvent;
    public EventHandler<ItemEventArgs> OnRemoveEvent;
    public EventHandler<ItemEventArgs> OnStartEat;
    public EventHandler<ItemEventArgs> OnCancelEat;
    public EventHandler<ItemEventArgs> OnRemoveBeingHoldEvent;
    public EventHandler<ItemEventArgs> OnHolderChangedEvent;
    public EventHandler<HoveredStateChangedEventArgs> OnHoveredChangedEvent;
    public EventHandler<ItemEventArgs> OnEatEvent;
    public EventHandler<ThrowItemHitEntityEventArgs> OnThrowHit;
    public EventHandler<ItemEventArgs> OnAttachEvent;
    public EventHandler<ItemEventArgs> OnDetachEvent;
    public EventHandler<ItemEventArgs> OnTraitChanged;
    public EventHandler<ItemEventArgs> OnKicked;
    public Action OnTweenCancel;

    /// <summary>Pending client predictions, answered (passed on or rejected) exactly once.</summary>
    public NetworkUuid? _currentPickupPredictionId;
    public NetworkUuid? _currentDropPredictionId;
    public NetworkUuid? _currentThrowPredictionId;

    private Data.Items.Item _data;
    private ItemHolder _holder;
    private bool _isHovered;
    private bool _damagable;
    private CancellationTokenSource _tweenCts = new();
    private CancellationTokenSource _disappearCts;
    private NetworkTransformBase _networkTransform;
    private readonly HashSet<object> _networkTransformBlockers = new();
    private readonly HashSet<LivingEntity> _throwHitEntities = new();
    private float _initGravityFactor = 1f;
    private bool _isAvailable = true;
    private bool _isVisible = true;
    private bool _isEating, _isRemovedWhileEating;

    public Data.Items.Item Data
    {
        get => _data ??= Database.Search<Data.Items.Item>(id);
        set
        {
            _data = value;
            if (value != null) id = value.Id;
        }
    }

    public Data.ItemType Type => Data.Type;
    public ItemEventBehaviour EventBehaviour { get; private set; }
    public SpriteRenderer[] Renderers { get; private set; }
    public SortingGroup SortingGroup { get; private set; }
    public ItemSpawnType SpawnType { get; set; }
    public float TraitChance { get; private set; }
    public List<TraitInitializer> TraitInitializers { get; } = new();
    public bool IsHaveTrait => TraitInitializers.Count > 0;
    public bool IsTraitPreviewSolved { get; private set; }

    public ItemHolder PrevHolder { get; set; }
    public bool IsHeld => _holder != null;
    public bool IsGrounded { get; set; } = true;
    public bool IsInteractable { get; set; } = true;
    public bool IsCanPickUp => IsInteractable && _isAvailable && !IsHeld && !IsWillRemove;
    public bool IsEatable => Data != null && Data.Interaction.IsEatable;
    public bool IgnorePush { get; set; }
    public bool IgnoreKick { get; set; }
    public bool IsWillRemove { get; private set; }
    /// <summary>Set false to take the item out of use (attached, a used ready button): it can't be picked up.</summary>
    public bool IsAvailable
    {
        get => _isAvailable && !IsWillRemove && gameObject.activeInHierarchy;
        set => _isAvailable = value;
    }

    /// <summary>Shows or hides the item's sprites.</summary>
    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            _isVisible = value;
            foreach (var spriteRenderer in Renderers) spriteRenderer.enabled = value;
        }
    }

    public NetworkTransformBase NetworkTransformBase => _networkTransform;
    public bool IsHoveredCache => _isHovered;
    public float GravityFactor { get; private set; } = 1f;
    public Vector3 ThrowDirection { get; set; }
    public float SpriteScaleOffset => spriteScaleOffset;
    public CancellationToken TweenCts => _tweenCts.Token;

    /// <summary>True while the sprite is lifted off its resting offset (mid-arc or knocked up).</summary>
    public bool ItemSpriteIsFloating =>
        itemSpriteTransform && itemSpriteTransform.localPosition.y - itemSpriteTransformOffset.y > 0.01f;

    public bool IsShadowVisible
    {
        get => _shadow == null || _shadow.activeSelf;
        set
        {
            if (_shadow) _shadow.SetActive(value);
        }
    }

    [SerializeField] private GameObject _shadow;

    public bool IsHovered
    {
        get => _isHovered;
        set
        {
            if (_isHovered == value) return;
            _isHovered = value;
            OnHoveredChangedEvent?.Invoke(this, new HoveredStateChangedEventArgs(value));
        }
    }

    /// <summary>
    /// Setting the holder (server) moves the item into or out of the holder's hand: the old holder
    /// becomes PrevHolder and lets go, the new one takes it, and every client hears of both.
    /// </summary>
    public ItemHolder Holder
    {
        get => _holder;
        set
        {
            if (_holder == value) return;
            var old = _holder;
            _holder = value;
            if (old)
            {
                PrevHolder = old;
                OnServerUnHoldEvent?.Invoke(this, new ItemEventArgs(this, old));
                if (old.HoldingItem == this) old.HoldingItem = null;
            }

            if (value)
            {
                IsGrounded = false;
                StopDisappear();
                value.HoldingItem = this;
                OnServerHoldEvent?.Invoke(this, new ItemEventArgs(this, value));
            }

            OnHolderChangedEvent?.Invoke(this, new ItemEventArgs(this, value));
            if (NetworkServer.active && netId != 0) RpcHolderChanged(old, value);
        }
    }

    protected virtual void Awake()
    {
        EventBehaviour = GetComponent<ItemEventBehaviour>();
        SortingGroup = TryGetComponent(out SortingGroup sortingGroup) ? sortingGroup : gameObject.AddComponent<SortingGroup>();
        _networkTransform = GetComponent<NetworkTransformBase>();
        if (!itemSpriteTransform) itemSpriteTransform = transform;
        if (!ItemSprite) ItemSprite = itemSpriteTransform.GetComponentInChildren<SpriteRenderer>();
        Renderers = itemSpriteTransform.GetComponentsInChildren<SpriteRenderer>(true);
        _initGravityFactor = GravityFactor;
    }

    protected virtual void OnEnable() => ItemManager.Register(this);

    protected virtual void OnDisable()
    {
        ItemManager.Unregister(this);
        _disappearCts?.Cancel();
    }

    public void OnSpawned()
    {
        IsWillRemove = false;
        _isAvailable = true;
        IsGrounded = true;
        _holder = null;
        PrevHolder = null;
        GravityFactor = _initGravityFactor;
        ResetItemPosition();
        if (isVanishable) ReStartDisappear();
    }

    public void OnDespawned()
    {
        CancelItemTween();
        ClearTraits();
        _networkTransformBlockers.Clear();
        _isHovered = false;
    }

    [ClientRpc]
    private void RpcHolderChanged(ItemHolder old, ItemHolder value)
    {
        if (!NetworkServer.active)
        {
            _holder = value;
            if (old) PrevHolder = old;
        }

        if (old) OnClientUnHoldEvent?.Invoke(this, new ItemEventArgs(this, old));
        if (value) OnClientHoldEvent?.Invoke(this, new ItemEventArgs(this, value));
    }

    // ---- actions (server) ----

    public void PickUp(ItemHolder holder) => PickUp(holder, NetworkUuid.Empty);

    public void PickUp(ItemHolder holder, NetworkUuid predictionId)
    {
        if (IsWillRemove || !holder) return;
        _currentPickupPredictionId = predictionId.IsValid ? predictionId : null;
        CancelItemTween();
        OnPickupEvent?.Invoke(this, new ItemEventArgs(this, holder));
    }

    public void ServerPickUp(ItemHolder holder) => PickUp(holder, NetworkUuid.Empty);

    public void Drop()
    {
        if (!_holder) return;
        OnDropEvent?.Invoke(this, new ItemEventArgs(this, _holder));
        if (_holder) return;
        // A dropped item rests where it falls (only a throw lands with OnGroundedEvent).
        IsGrounded = true;
        if (isVanishable) ReStartDisappear();
    }

    public void ThrowTo(Vector3 targetPosition) => ThrowTo(targetPosition, NetworkUuid.Empty);

    public void ThrowTo(Vector3 targetPosition, NetworkUuid predictionId)
    {
        _currentThrowPredictionId = predictionId.IsValid ? predictionId : null;
        OnThrowEvent?.Invoke(this, new ThrowItemEventArgs(this, _holder, targetPosition));
    }

    /// <summary>Starts a new throw: the entities hit by the last one may be hit again.</summary>
    public void ResetThrow()
    {
        _throwHitEntities.Clear();
        _damagable = true;
    }

    public void StartThrow() => OnStartThrowEvent?.Invoke(this, new ItemEventArgs(this, _holder));
    public void StopThrow() => OnStopThrowEvent?.Invoke(this, new ItemEventArgs(this, _holder));
    public void StartAnimationCharge() => OnStartAnimationChargeEvent?.Invoke(this, new ItemEventArgs(this, _holder));
    public void StopAnimationCharge() => OnStopAnimationChargeEvent?.Invoke(this, new ItemEventArgs(this, _holder));
    public void Smash() => OnSmash?.Invoke(this, new ItemEventArgs(this, _holder));

    /// <summary>The eat handlers read the holder, so a removal asked for while they run waits until they are done.</summary>
    public void Eat(ItemHolder holder)
    {
        _isEating = true;
        try { OnEatEvent?.Invoke(this, new ItemEventArgs(this, holder)); }
        finally
        {
            _isEating = false;
            if (_isRemovedWhileEating) { _isRemovedWhileEating = false; Remove(); }
        }
    }

    /// <summary>The item lands: it rests on the ground, can be pushed, and starts to vanish if it does.</summary>
    public void Grounded(ItemHolder holder)
    {
        IsGrounded = true;
        _damagable = false;
        GravityFactor = _initGravityFactor;
        if (isVanishable) ReStartDisappear();
        OnGroundedEvent?.Invoke(this, new ItemEventArgs(this, holder));
        GameEvent.Invoke(new InGameEvent.Item.ItemGroundedEvent { Item = this });
        if (NetworkServer.active && netId != 0) RpcGrounded();
    }

    [ClientRpc]
    private void RpcGrounded()
    {
        if (NetworkServer.active) return;
        IsGrounded = true;
        ResetItemPosition();
    }

    /// <summary>Removes the item: a holder lets go first, then it is destroyed.</summary>
    public void Remove()
    {
        if (_isEating) { _isRemovedWhileEating = true; return; }
        if (IsWillRemove) return;
        IsWillRemove = true;
        if (OnRemoveEvent == null)
        {
            if (_holder) RemoveBeingHold(_holder);
            Destroy();
            return;
        }

        OnRemoveEvent.Invoke(this, new ItemEventArgs(this, _holder));
    }

    public void RemoveImmediately()
    {
        IsWillRemove = true;
        if (_holder) RemoveBeingHold(_holder);
        Destroy();
    }

    public void RemoveBeingHold(ItemHolder holder)
    {
        OnRemoveBeingHoldEvent?.Invoke(this, new ItemEventArgs(this, holder));
        if (_holder == holder)
        {
            _holder = null;
            PrevHolder = holder;
            if (holder.HoldingItem == this) holder.HoldingItem = null;
        }
    }

    public void Destroy()
    {
        IsWillRemove = true;
        CancelItemTween();
        transform.SetParent(null, true);
        if (netId != 0 && NetworkServer.active) NetworkPoolManager.Release(gameObject);
        else gameObject.SetActive(false);
    }

    // ---- kicks ----

    [Command(requiresAuthority = false)]
    public void CmdOnKick(LivingEntity kicker, Vector2 force)
    {
        if (IgnoreKick || IsHeld || IsWillRemove) return;
        ItemManager.OnKick(kicker, this, force);
        RpcOnKick(kicker, force);
    }

    /// <summary>Every client slides the item along the force; the owner of a kicked player too.</summary>
    [ClientRpc]
    public void RpcOnKick(LivingEntity kicker, Vector2 force)
    {
        if (IgnoreKick || IsHeld) return;
        OnKicked?.Invoke(this, new ItemEventArgs(this, kicker ? kicker.GetComponent<ItemHolder>() : null));
        if (force == Vector2.zero) return;
        CancelItemTween(allowedDie: false, allowedSprite: false, allowedLocal: true);
        var token = TweenCts;
        var duration = Mathf.Clamp(force.magnitude / 10f, 0.1f, 0.5f) / Mathf.Max(weight, 0.1f);
        transform.DOMove(transform.position + (Vector3)force * 0.1f, duration).SetEase(Ease.OutQuad)
            .WithCancellation(token);
    }

    // ---- throws and tweens ----

    public void SetGravityFactor(float factor) => GravityFactor = factor;

    /// <summary>Flight time to a point at a holder's throw speed, slowed or sped by GravityFactor.</summary>
    public float GetThrowTime(Vector3 position, float throwSpeed) =>
        Vector2.Distance(itemSpriteTransform.position, position) / (throwSpeed * GravityFactor);

    /// <summary>
    /// Flies the item to a point without a holder (pushes, spreads, knock-aways). The second
    /// argument is the arc's peak height and the third the speed, as the callers pass them; a
    /// damagable flight hits the living entities it passes over, and rotateCount spins the sprite
    /// that many turns. The item is grounded on the server when it lands.
    /// </summary>
    public void ThrowToPoint(Vector3 targetPosition, float arcHeight = 1f, float speed = 8f,
        bool damagable = false, float rotateCount = 0f, float stunRange = 0f)
    {
        if (IsHeld) return;
        ThrowToPointAsync(targetPosition, arcHeight, speed, damagable, rotateCount, stunRange).Forget();
        if (NetworkServer.active && netId != 0) RpcThrowToPoint(targetPosition, arcHeight, speed, rotateCount);
    }

    [ClientRpc]
    private void RpcThrowToPoint(Vector3 targetPosition, float arcHeight, float speed, float rotateCount)
    {
        if (NetworkServer.active) return;
        ThrowToPointAsync(targetPosition, arcHeight, speed, false, rotateCount).Forget();
    }

    private async UniTask ThrowToPointAsync(Vector3 targetPosition, float arcHeight, float speed, bool damagable,
        float rotateCount, float stunRange = 0f)
    {
        CancelItemTween(allowedDie: false, allowedSprite: true, allowedLocal: true);
        var token = TweenCts;
        IsGrounded = false;
        _throwHitEntities.Clear();
        _damagable = damagable;
        SetNetworkTransformEnabled(false, this);
        try
        {
            var distance = Vector2.Distance(transform.position, targetPosition);
            var time = Mathf.Max(distance / Mathf.Max(speed * GravityFactor, 0.01f), 0.05f);
            ThrowDirection = ((Vector2)(targetPosition - transform.position)).normalized;
            if (rotateCount != 0)
                itemSpriteTransform.DORotate(new Vector3(0, 0, 360f * rotateCount * (ThrowDirection.x < 0 ? 1 : -1)),
                    time, RotateMode.LocalAxisAdd).WithCancellation(token);
            transform.DOMove(targetPosition, time).SetEase(Ease.Linear).WithCancellation(token);
            if (await itemSpriteTransform.DOLocalMoveY(itemSpriteTransformOffset.y + arcHeight, time / 2)
                    .SetEase(Ease.OutQuad).SetLoops(2, LoopType.Yoyo).WithCancellation(token)
                    .SuppressCancellationThrow()) return;
            ResetItemPosition();
            if (NetworkServer.active && !IsHeld) Grounded(PrevHolder);
            if (NetworkServer.active && stunRange > 0f) StunAround(stunRange);
        }
        finally
        {
            SetNetworkTransformEnabled(true, this);
        }
    }

    public void CancelItemTween() => CancelItemTween(true, true, true);

    /// <summary>
    /// Stops the item's tweens and cancels TweenCts. allowedDie also stops the vanish countdown,
    /// allowedSprite the sprite's arc and spin (putting it back at rest), allowedLocal the moves of
    /// the root.
    /// </summary>
    public void CancelItemTween(bool allowedDie = true, bool allowedSprite = true, bool allowedLocal = true)
    {
        _tweenCts.Cancel();
        _tweenCts.Dispose();
        _tweenCts = new CancellationTokenSource();
        if (allowedDie) _disappearCts?.Cancel();
        if (allowedSprite && itemSpriteTransform && itemSpriteTransform != transform)
        {
            itemSpriteTransform.DOKill();
            ResetItemPosition();
            ResetItemRotation();
        }

        if (allowedLocal) transform.DOKill();
        _damagable = false;
        OnTweenCancel?.Invoke();
    }

    /// <summary>
    /// Stops every tween; a frozen item stays exactly where it is in the air, otherwise the sprite
    /// settles and the item counts as grounded. UseNowSpeed keeps the gravity factor of the flight.
    /// </summary>
    public void CancelItemTween(bool UseNowSpeed, bool freezeItem)
    {
        var gravity = GravityFactor;
        _tweenCts.Cancel();
        _tweenCts.Dispose();
        _tweenCts = new CancellationTokenSource();
        transform.DOKill();
        itemSpriteTransform.DOKill();
        if (!freezeItem)
        {
            ResetItemPosition();
            IsGrounded = true;
        }

        GravityFactor = UseNowSpeed ? gravity : _initGravityFactor;
        OnTweenCancel?.Invoke();
    }

    [Server]
    public void ServerCancelThrowTween()
    {
        if (IsGrounded || IsHeld) return;
        CancelItemTween();
        RpcCancelThrowTween();
        Grounded(PrevHolder);
    }

    [ClientRpc]
    private void RpcCancelThrowTween()
    {
        if (!NetworkServer.active) CancelItemTween();
    }

    /// <summary>Tweens the sprite down from startPos to its resting offset.</summary>
    public void DropSpriteTransform(Vector3 startPos, Action onComplete)
    {
        itemSpriteTransform.DOKill();
        itemSpriteTransform.position = startPos;
        var from = itemSpriteTransform.localPosition.y - itemSpriteTransformOffset.y;
        itemSpriteTransform.localPosition = new Vector3(itemSpriteTransformOffset.x, itemSpriteTransform.localPosition.y,
            itemSpriteTransformOffset.z);
        itemSpriteTransform.DOLocalMoveY(itemSpriteTransformOffset.y, Mathf.Clamp(Mathf.Abs(from) * 0.15f, 0.05f, 0.3f))
            .SetEase(Ease.InQuad).OnComplete(() =>
            {
                IsGrounded = true;
                onComplete?.Invoke();
            });
    }

    /// <summary>Starts the sprite at world height y (e.g. a drop point above the body) and lets it fall to rest.</summary>
    public void SetHeightPosition(float y)
    {
        var position = itemSpriteTransform.position;
        DropSpriteTransform(new Vector3(position.x, y, position.z), null);
    }

    public void DoLocalMoveTween(Vector3 localPosition, float duration) =>
        transform.DOLocalMove(localPosition, duration).WithCancellation(TweenCts);

    public void ResetItemPosition()
    {
        if (itemSpriteTransform && itemSpriteTransform != transform)
            itemSpriteTransform.localPosition = itemSpriteTransformOffset;
    }

    public void ResetItemRotation()
    {
        if (itemSpriteTransform && itemSpriteTransform != transform)
            itemSpriteTransform.localRotation = itemSpriteTransformRotateOffset;
    }

    [ClientRpc]
    public void RpcSyncItemSpritePosition()
    {
        itemSpriteTransform.DOKill();
        ResetItemPosition();
    }

    // ---- network transform ----

    /// <summary>
    /// Network sync of the root runs only while no source has switched it off, so a holder and a
    /// throw can each hold it off without undoing the other.
    /// </summary>
    public void SetNetworkTransformEnabled(bool active, object source)
    {
        if (active) _networkTransformBlockers.Remove(source);
        else _networkTransformBlockers.Add(source);
        if (_networkTransform) _networkTransform.enabled = _networkTransformBlockers.Count == 0;
    }

    public void ResetNetworkTransformState()
    {
        _networkTransformBlockers.Clear();
        if (_networkTransform) _networkTransform.enabled = true;
    }

    // ---- vanishing ----

    public void StopDisappear() => _disappearCts?.Cancel();

    /// <summary>A vanishable item left on the ground is removed disappearTime seconds later.</summary>
    public void ReStartDisappear()
    {
        _disappearCts?.Cancel();
        if (!isVanishable || !NetworkServer.active || disappearTime <= 0) return;
        _disappearCts = new CancellationTokenSource();
        DisappearAsync(_disappearCts.Token).Forget();
    }

    private async UniTaskVoid DisappearAsync(CancellationToken token)
    {
        if (await UniTask.Delay(TimeSpan.FromSeconds(disappearTime), cancellationToken: token)
                .SuppressCancellationThrow()) return;
        if (!IsHeld && !IsWillRemove) Remove();
    }

    /// <summary>In the underworld items stay until taken.</summary>
    public void EnableUnderworldMode()
    {
        isVanishable = false;
        isRemoveableAfterStage = false;
        StopDisappear();
    }

    // ---- traits ----

    public void SetTraitChance(float traitChance) => TraitChance = traitChance;

    [Server]
    public void AddTrait(Trait trait)
    {
        if (!trait || TraitInitializers.Contains(trait.TraitInitializer)) return;
        trait.TraitInitializer.AddUsedFor(this);
        TraitInitializers.Add(trait.TraitInitializer);
        if (_holder && _holder.CurrentEntity is Player player) player.TraitHolder.AddTrait(trait);
        RpcAddTrait(trait.TraitInitializer);
        OnTraitChanged?.Invoke(this, new ItemEventArgs(this, _holder));
    }

    [ClientRpc]
    private void RpcAddTrait(TraitInitializer initializer)
    {
        if (NetworkServer.active || !initializer || TraitInitializers.Contains(initializer)) return;
        TraitInitializers.Add(initializer);
        OnTraitChanged?.Invoke(this, new ItemEventArgs(this, _holder));
    }

    public void ClearTraits()
    {
        if (TraitInitializers.Count == 0) return;
        foreach (var initializer in TraitInitializers)
            if (initializer) initializer.RemoveUsedFor(this);
        TraitInitializers.Clear();
        IsTraitPreviewSolved = false;
        SetTraitPreviewActive(false);
        if (NetworkServer.active && netId != 0) RpcClearTraits();
        OnTraitChanged?.Invoke(this, new ItemEventArgs(this, _holder));
    }

    [ClientRpc]
    private void RpcClearTraits()
    {
        if (NetworkServer.active) return;
        ClearTraits();
    }

    [ClientRpc]
    public void RpcTraitAuraClear() => SetTraitPreviewActive(false);

    public async UniTask WaitForTraitInitializeAsync()
    {
        await UniTask.WaitUntil(() => TraitInitializers.TrueForAll(x => x && x.Trait),
            cancellationToken: destroyCancellationToken);
    }

    public void SetTraitPreviewActive(bool active)
    {
        if (traitPreview) traitPreview.SetActive(active && IsHaveTrait);
    }

    /// <summary>Shows the first trait's icon over the item; once shown, the trait counts as seen.</summary>
    public void SetTraitPreviewIcon()
    {
        if (!IsHaveTrait || !TraitInitializers[0] || !TraitInitializers[0].Trait) return;
        IsTraitPreviewSolved = true;
        if (traitPreviewIcon) traitPreviewIcon.sprite = TraitInitializers[0].Trait.Data.Icon.Value;
    }

    // ---- thrown hits ----

    private const float LandingStunDuration = 1f;

    /// <summary>Stuns the living entities within range of where the item landed, its thrower aside.</summary>
    private void StunAround(float range)
    {
        var attacker = PrevHolder ? PrevHolder.CurrentEntity : null;
        foreach (var entity in MonoSingleton<EntityManager>.Instance.LivingEntities)
        {
            if (!entity || entity.IsDead || entity == attacker) continue;
            if (((Vector2)entity.transform.position - (Vector2)transform.position).sqrMagnitude > range * range) continue;
            entity.LastingEffectHolder.Add(new LastingEffects.StunEffect(attacker, LandingStunDuration));
        }
    }

    protected virtual void Update()
    {
        if (!_damagable || IsGrounded || IsHeld || !NetworkServer.active) return;
        var attacker = PrevHolder ? PrevHolder.CurrentEntity : null;
        var position = (Vector2)transform.position;
        var range = Data.Interaction.CollisionRange + 0.3f;
        foreach (var entity in MonoSingleton<EntityManager>.Instance.LivingEntities)
        {
            if (!entity || entity.IsDead || entity == attacker || entity.gameObject == gameObject) continue;
            if (_throwHitEntities.Contains(entity)) continue;
            if (((Vector2)entity.transform.position - position).sqrMagnitude > range * range) continue;
            _throwHitEntities.Add(entity);
            OnThrowHit?.Invoke(this, new ThrowItemHitEntityEventArgs(this, attacker, entity, position));
        }
    }

    /// <summary>A holder starts or stops eating this item; everyone hears of it.</summary>
    [Command(requiresAuthority = false)]
    public void CmdStartEat(ItemHolder holder) => RpcStartEat(holder);

    [Command(requiresAuthority = false)]
    public void CmdCancelEat(ItemHolder holder) => RpcCancelEat(holder);

    [ClientRpc]
    private void RpcStartEat(ItemHolder holder) => OnStartEat?.Invoke(this, new ItemEventArgs(this, holder));

    [ClientRpc]
    private void RpcCancelEat(ItemHolder holder) => OnCancelEat?.Invoke(this, new ItemEventArgs(this, holder));
}
