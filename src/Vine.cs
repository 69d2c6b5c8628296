/*
 * Drives a networked rope-and-hand grab. A shot moves the hand toward a target or point over a set
 * duration, and on the server catches a player in range by having the item holder pick up that
 * player's item. A pull then shortens the rope by removing positions from index 0 along an
 * animation curve, can steer it with the caught player's movement, and ends by dropping held
 * items, raising completion callbacks and resetting the rope and effect. Update keeps the hold
 * point, hand rotation and rope colour gradient in step each frame. Player is the shared state: a
 * shot sets it, and the end of a pull or Drop clears it.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using System.Threading;
using UnityEngine;
using UnityEngine.Serialization;
using ZLinq;
using CyvaVan.Util;

public class Vine : NetworkBehaviour, IPoolable
{
    [FormerlySerializedAs("_parentOffset")]
    [SerializeField] private UnityEngine.Vector2 parentOffset;
    [FormerlySerializedAs("_holdParent")]
    [SerializeField] protected Transform holdParent;
    private static readonly LazyAddressable<GameObject> VineEffect = new("VineEffect");
    private RopePhysics _ropePhysics;

    /// <summary>
    /// Looked up on first access and kept in _ropePhysics afterwards.
    /// </summary>
    public RopePhysics RopePhysics => _ropePhysics??=GetComponent<RopePhysics>();
    protected Effect Effect;
    [FormerlySerializedAs("_handSpriteRenderer")]
    [SerializeField] protected SpriteRenderer handSpriteRenderer;
    [FormerlySerializedAs("ItemHolderEntitySpawner")]
    [HideInInspector]
    public ItemHolderEntitySpawner itemHolderEntitySpawner;
    [FormerlySerializedAs("NetworkTransformBase")]
    public NetworkTransformBase networkTransformBase;
    [FormerlySerializedAs("_handSpriteRendererRotateOffset")]
    [SerializeField] private float handSpriteRendererRotateOffset;
    [SerializeField] private AnimationCurve _pullCurve = AnimationCurve.Linear(0, 0, 1, 1);

    public event System.Action<Player> OnCaughtPlayer;
    /// <summary>
    /// Items without a LivingEntity component are left out rather than returned as null.
    /// </summary>
    public LivingEntity[] HoldingEntities => itemHolderEntitySpawner.GetHoldingItems().Select(item => item.GetComponent<LivingEntity>()).Where(entity => entity != null).ToArray();
    public System.Action OnVinePullCompleted;
    
    [FormerlySerializedAs("BodyStartColor")]
    public Color bodyStartColor = Color.white;

    [FormerlySerializedAs("StartColorDistance")]
    public float startColorDistance = 2f;

    [FormerlySerializedAs("BodyEndColor")]
    public Color bodyEndColor = Color.white;

    void Awake()
    {
        itemHolderEntitySpawner = GetComponent<ItemHolderEntitySpawner>();
    }

    protected Player Player;

    /// <summary>
    /// True only after a shot has set Player and while the spawner still reports at least one held
    /// item.
    /// </summary>
    public bool IsHolding => Player != null && itemHolderEntitySpawner.GetHoldingItems().Any();

    public System.Action<Player> OnPullComplete;
    public System.Action<Player> OnPullStart;

    void Update()
    {
        holdParent.rotation = UnityEngine.Quaternion.identity;
        // The offset is scaled by the caught player's vertical scale; e.g. offset (0, 1) with
        // scale y 2 places the hold point 2 units above its parent.
        Vector3 position = parentOffset;
        if(Player != null)
            position *= Player.ScaleController.CurrentScale.y;
        
        holdParent.position = holdParent.parent.position + position;
        // Maps the sprite's -right axis onto the last rope direction, then adds the fixed z
        // offset.
        handSpriteRenderer.transform.rotation = Quaternion.FromToRotation(-Vector3.right, RopePhysics.LastRopeDirection);
        handSpriteRenderer.transform.Rotate(0, 0, handSpriteRendererRotateOffset);
        // With equal colours no gradient is built and the line keeps its current colours.
        if (bodyStartColor == bodyEndColor) return;

        var totalDistance = Vector2.Distance(RopePhysics.StartPos, RopePhysics.HandTransform.position);
        // Share of the rope length given to the start-colour blend; e.g. length 8 and
        // startColorDistance 2 give 0.25, so the end colour runs to 0.75 and blends to the start
        // colour at 1. Length 0 gives 2/0 = infinity, clamped to 1.
        var startColorRatio = Mathf.Clamp01(startColorDistance / totalDistance);

        // A new fully opaque gradient is assigned every frame while the colours differ.
        var gradient = new Gradient
        {
            colorKeys = new[]
            {
                new GradientColorKey(this.bodyEndColor, 0f),
                new GradientColorKey(this.bodyEndColor, 1f - startColorRatio),
                new GradientColorKey(this.bodyStartColor, 1f),
            },
            alphaKeys = new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 1f),
            }
        };

        RopePhysics.LineRenderer.colorGradient = gradient;
    }

    /// <summary>
    /// Every peer shows the hand and puts the rope in growing mode, but only the server moves the
    /// hand and tries to catch. The loop ends on timeout, cancellation or a catch, then the hand
    /// eases 2 units back against the last rope direction over 0.3 s.
    /// </summary>
    public async UniTask ShotTask(Transform targetTransform, float duration, CancellationTokenSource cancellationTokenSource)
    {
        handSpriteRenderer.enabled = true;
        RopePhysics.IsLengthIncrease = true;
        RopePhysics.IsPullMode = false;

        if (!NetworkServer.active) return;

        var startTime = Time.time;
        // Read and written by ProcessShotLoop through the two closures below.
        var isHolding = false;
        Player = null;
        
        await ProcessShotLoop(targetTransform, duration, startTime, cancellationTokenSource, 
            () => isHolding, 
            confirmed => isHolding = confirmed);

        await RopePhysics.HandTransform
            .DOMove(RopePhysics.HandTransform.position - (Vector3)RopePhysics.LastRopeDirection * 2, 0.3f)
            .SetEase(Ease.OutCubic)
            .WithCancellation(cancellationTokenSource.Token);
    }

    private async UniTask ProcessShotLoop(Transform targetTransform, float duration, float startTime,
        CancellationTokenSource cancellationTokenSource, System.Func<bool> getIsHolding, System.Action<bool> setIsHolding)
    {
        while (!cancellationTokenSource.Token.IsCancellationRequested)
        {
            await UniTask.Yield(cancellationTokenSource.Token);

            // Fraction of the duration elapsed. Lerp runs from the current position each frame, so
            // with t = 0.5 the hand covers half the remaining gap that frame and closes faster as
            // time passes.
            var normalize = (Time.time - startTime) / duration;
            if (normalize > 1)
                break;

            RopePhysics.HandTransform.position = Vector2.Lerp(RopePhysics.HandTransform.position, targetTransform.position, normalize);

            if (!getIsHolding() && TryPickupTarget(targetTransform))
            {
                setIsHolding(true);
                break;
            }
        }
    }

    /// <summary>
    /// Looks within 0.64 of the hand for players whose root transform matches the target's root.
    /// The first one that is alive, has an unheld item and finds a free holder is picked up and
    /// stored in Player; returns false when none qualifies.
    /// </summary>
    private bool TryPickupTarget(Transform targetTransform)
    {
        var handPos = RopePhysics.HandTransform.position;
        var targets = EntityManager.GetAttackTargetsInRange(EntityType.Player, HaveDamageLayer.BodyLayer,
            handPos, 0.64f).Where(target => target.transform.root == targetTransform.root);
        
        foreach (var target in targets)
        {
            if (target is not Player player || player.IsDead || player.Item.IsHeld || itemHolderEntitySpawner == null) continue;
            var holder = itemHolderEntitySpawner.GetHolder();
            if (holder == null) continue;
            holder.ItemHolder.NetworkfixHoldingItem = true;
            holder.ItemHolderController.PickUpItem(player.Item);
            Player = player;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Starts the hand and rope at the vine's own position and spawns the effect on the hand
    /// sprite, clearing its trail so no streak runs from an earlier position. Unlike the Transform
    /// overload, the loop always runs the full duration; catching is tried only before 80% of it,
    /// and a caught player then steers the rope.
    /// </summary>
    public async UniTask ShotTask(Vector2 targetPos, float duration, CancellationTokenSource cancellationTokenSource)
    {
        RopePhysics.HandTransform.position = transform.position;
        networkTransformBase.ResetState();
        RopePhysics.HandTransform.position = transform.position;
        RopePhysics.ResetPositions();

        handSpriteRenderer.enabled = true;
        RopePhysics.IsLengthIncrease = true;
        RopePhysics.IsPullMode = false;

        Effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(VineEffect.Value,
            handSpriteRenderer.transform.position, Quaternion.identity, default, -1,
            handSpriteRenderer.gameObject);
        Effect.GetComponentInChildren<TrailRenderer>()?.Clear();

        // Clients stop after the visual setup; the server runs the movement and catching.
        if (!NetworkServer.active) return;

        var startTime = Time.time;
        var hit = false;
        Player = null;
        while (!cancellationTokenSource.Token.IsCancellationRequested)
        {
            await UniTask.Yield(cancellationTokenSource.Token);

            var normalize = (Time.time - startTime) / duration;
            if (normalize > 1) break;

            RopePhysics.HandTransform.position = Vector2.Lerp(RopePhysics.HandTransform.position, targetPos, normalize);
            // All eligible players in range in the same frame are picked up and reported, and
            // Player ends as the last one; hit then stops checks on later frames.
            if (!hit && normalize < 0.8f)
            {
                var handPos = RopePhysics.HandTransform.position;
                var targets =
                    EntityManager.GetAttackTargetsInRange(EntityType.Player, 0.45f, handPos, 0.64f);
                foreach (var target in targets)
                {
                    if (target is not Player player) continue;
                    if (player.IsDead || player.Item.IsHeld || itemHolderEntitySpawner == null)
                        continue;
                    var holder = itemHolderEntitySpawner.GetHolder();
                    if (holder == null) continue;
                    holder.ItemHolder.NetworkfixHoldingItem = true;
                    holder.ItemHolderController.PickUpItem(player.Item);
                    Player = player;
                    hit = true;
                    OnCaughtPlayer?.Invoke(Player);
                }
            }
                
                if(Player != null)
                    RopePhysics.Move(Player.realMove * Time.deltaTime * 3f);
        }
    }

    /// <summary>
    /// Keeps only player items; an item without a Player component yields null.
    /// </summary>
    public Player[] GetHoldingPlayers()
    {
        return itemHolderEntitySpawner.GetHoldingItems()
            .Where(item => item.isPlayerItem)
            .Select(item => item.GetComponent<Player>())
            .ToArray();
    }

    /// <summary>
    /// Uses the same two-position threshold at which PullTask stops shortening.
    /// </summary>
    public bool NeedPull => RopePhysics.PositionCount > 2;

    /// <summary>
    /// Raises OnPullStart for each held item's Player (null if missing) and turns on pull mode only
    /// on the server. After the loop the server runs OnEndPullTask; every peer then hides the hand,
    /// resets the rope to the vine, disposes the effect, trims the rope to one position and clears
    /// its start position.
    /// </summary>
    public virtual async UniTask PullTask(float duration, bool useRealMove, CancellationTokenSource cancellationTokenSource)
    {
        // A null source is replaced so the loop runs until the time or position limit.
        cancellationTokenSource ??= new ();
        
        foreach (var player in itemHolderEntitySpawner.GetHoldingItems()
                     .Select(item => item.GetComponent<Player>()))
        {
            OnPullStart?.Invoke(player);
        }


        RopePhysics.IsLengthIncrease = false;
        RopePhysics.IsPullMode = NetworkServer.active;

        float startTime = Time.time;
        var ropePositionCount = RopePhysics.PositionCount;
        // The Yield below has no token, so cancellation is seen at the top of the next pass
        // instead of throwing.
        while (!cancellationTokenSource.Token.IsCancellationRequested)
        {
            var normalizeTime = (Time.time - startTime) / duration;
            if (normalizeTime >= 1f)
                break;
            normalizeTime = _pullCurve.Evaluate(normalizeTime);
            // The curve maps time to how much to remove; e.g. 20 positions with curve value 0.25
            // give a target of 15, so five positions are taken from index 0.
            var targetPositionCount = (int)(ropePositionCount * (1 - normalizeTime));

            while (RopePhysics.PositionCount > targetPositionCount)
            {
                RopePhysics.RemovePosition(0);
            }

            MoveRopeWithPlayerInput(useRealMove);
            
            if (RopePhysics.PositionCount <= 2)
            {
                break;
            }
        
            await UniTask.Yield();
        }

        if (NetworkServer.active)
            await OnEndPullTask(cancellationTokenSource.Token);

        handSpriteRenderer.enabled = false;
        RopePhysics.HandTransform.position = transform.position;
        RopePhysics.ResetPositions();
        Effect?.GetComponentInChildren<TrailRenderer>()?.Clear();
        Effect?.Dispose();

        while (RopePhysics.PositionCount > 1)
        {
            RopePhysics.RemovePosition(0);
        }
        RopePhysics.StartPos = default;
    }

    /// <summary>
    /// Steers only on the server, with useRealMove set and a caught player still held; movement is
    /// scaled by deltaTime and 3, as in the point-target shot.
    /// </summary>
    protected virtual void MoveRopeWithPlayerInput(bool useRealMove)
    {
        if (NetworkServer.active && IsHolding && Player != null &&
            useRealMove && itemHolderEntitySpawner.GetHoldingItems().Any())
        {
            // プレイヤーの移動量を使ってロープを動かす
            RopePhysics.Move(Player.realMove * Time.deltaTime * 3f);
        }
    }

    /// <summary>
    /// Releases each held item after reporting its Player through OnPullComplete, clears Player and
    /// pull mode, then raises OnVinePullCompleted. Completes synchronously.
    /// </summary>
    protected virtual UniTask OnEndPullTask(CancellationToken token)
    {
        foreach (var item in itemHolderEntitySpawner.GetHoldingItems())
        {
            var player = item.GetComponent<Player>();
            OnPullComplete?.Invoke(player);
            item.Drop();
        }

        Player = null;
        RopePhysics.IsPullMode = false; 
        
        OnVinePullCompleted?.Invoke();
        return UniTask.CompletedTask;
    }
    
    /// <summary>
    /// Same release as OnEndPullTask but without raising OnVinePullCompleted.
    /// </summary>
    public void Drop()
    {
        foreach (var item in itemHolderEntitySpawner.GetHoldingItems())
        {
            var player = item.GetComponent<Player>();
            OnPullComplete?.Invoke(player);
            item.Drop();
        }

        Player = null;
        RopePhysics.IsPullMode = false; 
    }

    public bool IsPulling => RopePhysics.IsPullMode;

    /// <summary>
    /// Hides the hand and clears and disposes any effect left from an earlier shot.
    /// </summary>
    public void OnSpawned()
    {
        handSpriteRenderer.enabled = false;
        Effect?.GetComponentInChildren<TrailRenderer>()?.Clear();
        Effect?.Dispose();
    }

    public void OnDespawned()
    {
        RopePhysics.StartPos = default;
    }

    /// <summary>
    /// The vine's own copy, separate from RopePhysics.StartPos; SetStartPos changes only this one,
    /// and SyncData writes both.
    /// </summary>
    public Vector3 StartPos => _startPos;
    public void SetStartPos(Vector3 position)
    {
        _startPos = position;
    }
    private Vector3 _startPos;

    /// <summary>
    /// Runs only on the requesting client and stores the server's start position and end colour
    /// there.
    /// </summary>
    [TargetRpc]
    void SyncData(NetworkConnectionToClient _, Vector3 position, Color color)
    {
        _startPos = position;
        RopePhysics.StartPos = position;
        bodyEndColor = color;
    }

    /// <summary>
    /// requiresAuthority is false so any client may call it; Mirror fills in sender on the server,
    /// and the reply carries the server's current values.
    /// </summary>
    [Command(requiresAuthority = false)]
    void CmdRequestSyncData(NetworkConnectionToClient sender = null) => SyncData(sender, _startPos, bodyEndColor);

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Each client asks the server for the start position and end color when the object starts
        // on it, since these fields are not synced otherwise.
        CmdRequestSyncData();
    }
}
