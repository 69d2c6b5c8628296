/*
 * Drives plug and socket items that snap together and stay tied to an anchor by a rope. On the
 * server, each unconnected plug scans all items every frame. It picks the first free socket whose
 * detection point lies within range of its center. PlugIn links the two both ways. Each side then
 * animates toward their midpoint, marks itself detected and notifies its IPlugConsentBehaviour
 * list. Unplugging clears both links, throws each item forward, blocks reconnecting for two
 * seconds and notifies the behaviours. TargetConsentPlugItem, _isDetected, _canPlugIn and
 * _targetPosition are shared between the snap animation, the unplug path and the FixedUpdate rope
 * loop.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class ConsentPlugItem : ItemEventBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    #region Prefab
    /// <summary>
    /// Static, so all instances share these prefab handles.
    /// </summary>
    private static LazyResource<Wire> _ropePrefab = new("Prefab/Wire");
    private static LazyResource<LineRenderer> _wireChainLightPrefab = new("WireChainLight");
    private static LazyResource<GameObject> _detectionEffect = new("DetectionEffect");
    private LineRenderer _wireChainLight;
    #endregion

    #region Field
    [SerializeField] private Transform _detectionPoint;
    [SerializeField] private Transform _wirePoint;
    [SerializeField] private Transform _centerTransform;
    [SerializeField] private SpriteRenderer _spriteRenderer;
    [SerializeField] private Sprite _consentSprite;
    [SerializeField] private Sprite _consentConnectedSprite;
    [SerializeField] private GameObject _consentConnectedObject;
    [SerializeField] private bool _isRight;
    [SerializeField] private bool _isPlug;
    public ConsentPlugItem TargetConsentPlugItem;
    [SerializeField] private float _detectionTime = 0.35f;
    [SerializeField] private float _springRange = 7f;
    [SerializeField] private float _ropeLength = 4f;
    [SerializeField] private float _pullForce = 5f;

    [SerializeField] private List<IPlugConsentBehaviour> _plugBehaviours = new();


    private Vector3 _startPos;
    private Vector2 _detectionOffset;
    private Wire _rope;
    [SerializeField] private AnimationCurve _moveXAnimationCurve;
    [SerializeField] private AnimationCurve _moveYAnimationCurve;
    private bool _isDetected;
    private bool _canPlugIn = true;
    private CancellationTokenSource _cts;
    private Vector2 _targetPosition;
    #endregion Field

    #region Property
    [SerializeField] private float _detectionRange = 1f;
    public Transform DetectionPoint => _detectionPoint;
    public float SpringRange
    {
        get => _springRange;
        // The server stores the value and pushes it to clients. The RPC ignores it on a host,
        // where the field is already set.
        set
        {
            _springRange = value;
            RpcSyncSpringRange(value);
        }
    }

    [ClientRpc]
    private void RpcSyncSpringRange(float range)
    {
        if (NetworkServer.active)
        {
            return;
        }
        _springRange = range;
    }

    public Item Item => base.Item;
    public bool IsPluggedIn => TargetConsentPlugItem != null;

    public bool IsAutoInteractable = true;

    /// <summary>
    /// Checks the partner's behaviours, not this item's. It is true once any single one reports on,
    /// and false when unlinked or when the partner's list is empty.
    /// </summary>
    public bool TargetConsentOrPlugIsWork()
    {
        if (TargetConsentPlugItem == null)
        {
            return false;
        }
        bool isTargetWork = false;
        foreach (var targetBehaviour in TargetConsentPlugItem._plugBehaviours)
        {
            if (targetBehaviour.GetIsOn())
            {
                isTargetWork = true;
                break;
            }
        }
        return isTargetWork;
    }
    #endregion Property

    #region Method
    #region awake
    protected override void Awake()
    {
        base.Awake();
        // Caches the authored offset before SetIsRight flips it, so flipping always starts from
        // the unflipped value.
        _detectionOffset = _detectionPoint.localPosition;
        SetIsRight(_isRight);
    }

    /// <summary>
    /// Mirrors the detection point and the visuals by facing. For example, an offset of (0.5, 0.2)
    /// with value false puts the point at (-0.5, 0.2) and sets the center's x scale to -1.
    /// </summary>
    private void SetIsRight(bool value)
    {
        Vector2 flippedOffset = _detectionOffset;
        flippedOffset.x *= value ? 1 : -1;
        _detectionPoint.localPosition = flippedOffset;
        _centerTransform.localScale = new Vector3(value ? 1 : -1, 1, 1);
        _isRight = value;
    }
    #endregion awake

    #region FindTarget
    private void Update()
    {
        if (!NetworkServer.active)
        {
            return;
        }
        FindTarget();
    }

    private void FindTarget()
    {
        // Stays false for two seconds after an unplug, so a plug thrown off a socket cannot grab
        // one again at once.
        if (!_canPlugIn)
        {
            return;
        }
        if (_isPlug && TargetConsentPlugItem == null)
        {
            foreach (Item item in ItemManager.Items)
            {
                // Only sockets qualify as targets: non-socket items and other plugs are skipped.
                if (item.EventBehaviour is not ConsentPlugItem consent || consent._isPlug)
                {
                    continue;
                }

                // Distance runs from this plug's center to the socket's detection point.
                float distance = Vector3.Distance(_centerTransform.position, consent._detectionPoint.position);
                if (!consent.IsPluggedIn && distance < _detectionRange)
                {
                    // The loop stops after a match, so a plug connects to one socket only.
                    PlugIn(this, consent);
                    break;
                }
            }
        }
    }
    #endregion FindTarget


    #region PlugIn
    [ClientRpc]
    public void PlugIn(ConsentPlugItem plug, ConsentPlugItem consent)
    {
        // Both ends must exist, because each one's link and sprite are written below.
        if (plug == null || consent == null)
        {
            Debug.LogError("Plug or Consent is null");
            return;
        }
        plug.TargetConsentPlugItem = consent;
        consent.TargetConsentPlugItem = plug;
        // Midpoint of the two centers. For example, (0,0) and (2,1) give (1,0.5).
        Vector2 endPosition = (plug._centerTransform.position + consent._centerTransform.position) / 2;

        plug.Item.CancelItemTween();
        plug.DetectToTarget(endPosition);
        consent.Item.CancelItemTween();
        consent.DetectToTarget(endPosition);
        consent._spriteRenderer.sprite = consent._consentConnectedSprite;
        // Only sockets have a connected object to show. Plugs only swap their sprite.
        if (!consent._isPlug)
        {
            consent._consentConnectedObject.SetActive(true);
        }
        plug._spriteRenderer.sprite = plug._consentConnectedSprite;
    }

    /// <summary>
    /// Both ends run this. It eases this item from where it is toward the shared point over
    /// _detectionTime, then settles it and reports detection.
    /// </summary>
    private async void DetectToTarget(Vector2 targetPosition)
    {
        Item.IsInteractable = false;
        Item.ReStartDisappear();
        _targetPosition = targetPosition;
        if (_isPlug)
        {
            // Only the plug side draws the chain light and plays the buzz, so the effect appears
            // once per connection.
            _wireChainLight = PoolManager.Get(_wireChainLightPrefab.Value, transform);
            if (!LocalPlayer.Player.State.HasState(PlayerState.Production))
            {
                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                {
                    SoundEnum = SoundEnum.Ghost_PlugBuzz,
                    AudioType = AudioType.SFX,
                    Volume = 0.8f,
                    MinDistance = 2f,
                    MaxDistance = 12f,
                    Position = transform.position,
                    IsRandomPitch = false
                });
            }
        }
        float startTime = Time.time;
        // Subtracts the same flipped offset that SetIsRight applied to the detection point. With
        // midpoint (1,0.5), offset (0.5,0.2) and _isRight true, the target becomes (0.5,0.3).
        _targetPosition -= _isRight ? _detectionOffset : -_detectionOffset;
        Vector3 startPosition = _centerTransform.position;
        Vector3 startItemSpriteLocalPosition = Item.itemSpriteTransform.localPosition;

        while (Time.time < startTime + _detectionTime)
        {
            // If the link is cleared during the animation, the method ends here without marking
            // detection or notifying behaviours.
            if (TargetConsentPlugItem == null)
            {
                return;
            }
            // t goes from 0 to 1. The x and y axes use separate curves, so the path can arc.
            float t = (Time.time - startTime) / _detectionTime;
            float x = Mathf.Lerp(startPosition.x, _targetPosition.x, _moveXAnimationCurve.Evaluate(t));
            float y = Mathf.Lerp(startPosition.y, _targetPosition.y, _moveYAnimationCurve.Evaluate(t));
            if (_wireChainLight != null)
            {
                _wireChainLight.SetPositions(new Vector3[]
                {
                    _detectionPoint.position,
                    TargetConsentPlugItem._detectionPoint.position
                });
            }
            // Cancels the item's tweens and a holding player's tweens every frame, so they do not
            // fight the eased position.
            Item.CancelItemTween();
            if (Item.Holder != null && Item.Holder.CurrentEntity is Player player)
            {
                player.Item.CancelItemTween();
            }
            SetPosition(new Vector3(x, y));
            // When the partner is being held, this item's sprite offset blends toward the
            // partner's sprite offset, so the two sprites line up.
            if (TargetConsentPlugItem.Item.IsHeld)
            {
                Item.CancelItemTween();
                Item.itemSpriteTransform.localPosition = Vector3.Lerp(startItemSpriteLocalPosition, TargetConsentPlugItem.Item.itemSpriteTransform.localPosition, _moveYAnimationCurve.Evaluate(t));
            }
            await UniTask.Yield();
        }

        if (_isPlug)
        {
            PoolManager.Get(_detectionEffect.Value, _detectionPoint.position, Quaternion.identity, transform);
        }
        PoolManager.Release(_wireChainLight);

        if (Item.IsHeld)
        {
            Item.Drop();
        }
        else
        {
            Item.DropSpriteTransform(Item.itemSpriteTransform.position, () => { });
        }
        // From now on the rope loop pins this item at _targetPosition.
        _isDetected = true;

        OnDetected();
    }
    #endregion PlugIn

    #region OnHold
    protected override void OnHold(object sender, ItemEventArgs e)
    {
        base.OnHold(sender, e);
        Player holdingPlayer = e.Item.Holder?.CurrentEntity as Player;

        if (holdingPlayer != null)
        {
            // The sweat state is keyed to this item as its source. Unhold, drop and throw remove
            // it through the previous holder by that same source.
            holdingPlayer.PlayerObjectController.VisualController.AddVisualState(VisualState.Sweat, this);
        }
    }

    protected override void OnUnHold(object sender, ItemEventArgs e)
    {
        base.OnUnHold(sender, e);
        Player prevHoldingPlayer = e.Item.PrevHolder?.CurrentEntity as Player;

        if (prevHoldingPlayer != null)
        {
            prevHoldingPlayer.PlayerObjectController.VisualController.RemoveBySource(this);
        }
    }
    protected override void OnDrop(object sender, ItemEventArgs e)
    {
        base.OnDrop(sender, e);
        Player prevHoldingPlayer = e.Item.PrevHolder?.CurrentEntity as Player;

        if (prevHoldingPlayer != null)
        {
            prevHoldingPlayer.PlayerObjectController.VisualController.RemoveBySource(this);
        }

    }
    protected override void OnThrow(object sender, ThrowItemEventArgs e)
    {
        base.OnThrow(sender, e);
        Player prevHoldingPlayer = e.Item.PrevHolder?.CurrentEntity as Player;
        if (prevHoldingPlayer != null)
        {
            prevHoldingPlayer.PlayerObjectController.VisualController.RemoveBySource(this);
        }
    }
    #endregion OnHold

    #region Physics
    /// <summary>
    /// Moves whatever carries this item so that the center lands on the position. That is the item
    /// itself when loose, the outer holder when the holding player is itself held, or else the
    /// direct holder. For example, center (3,1), transform (2,1) and target (5,5) move the
    /// transform to (4,5).
    /// </summary>
    private void SetPosition(Vector3 position)
    {
        if (Item.Holder == null)
        {
            var posDif = _centerTransform.position - transform.position;
            transform.position = position - posDif;
            return;
        }

        if (Item.Holder.CurrentEntity is Player player && player.Item.Holder != null)
        {
            Vector3 posDiffe = _centerTransform.position - player.Item.Holder.transform.position;
            player.Item.Holder.transform.position = position - posDiffe;
            return;
        }

        var posDif1 = _centerTransform.position - Item.Holder.transform.position;
        Item.Holder.transform.position = position - posDif1;
    }
    #endregion Physics

    #region Detection
    protected virtual void OnDetected()
    {
        // Behaviours are only told about detection while a partner is still linked.
        if (TargetConsentPlugItem == null)
        {
            return;
        }
        foreach (var behaviour in _plugBehaviours)
        {
            behaviour.OnDetected();
        }
    }

    /// <summary>
    /// Runs even when there was no partner, for example on despawn.
    /// </summary>
    protected virtual void OnUnDetected()
    {
        foreach (var behaviour in _plugBehaviours)
        {
            behaviour.OnPlugOut();
        }
    }

    #endregion Detection

    #region Plug
    public void AddPlugBehaviour(IPlugConsentBehaviour plugBehaviour)
    {
        if (plugBehaviour == null)
        {
            return;
        }
        // Duplicates are kept, and each copy gets notified.
        _plugBehaviours.Add(plugBehaviour);
    }

    [ClientRpc]
    public void PlugOut()
    {
        ClientPlugOut();
    }

    [ClientRpc]
    public void ChangeInteractable(bool value)
    {
        Item.IsInteractable = value;
    }

    /// <summary>
    /// Clears _isDetected first, so the rope loop stops pinning. Both links are cleared before the
    /// partner's call, so the partner sees no target and the recursion stops after one step.
    /// </summary>
    public void ClientPlugOut()
    {
        _isDetected = false;
        PlugOutAsync().Forget();
        // When IsAutoInteractable is false, interactability is left for ChangeInteractable to
        // restore.
        if (IsAutoInteractable)
        {
            Item.IsInteractable = true;
        }
        Item.ReStartDisappear();
        // Only sockets go back to the unconnected sprite. A plug keeps its connected sprite.
        if (!_isPlug)
        {
            _spriteRenderer.sprite = _consentSprite;
            _consentConnectedObject.SetActive(false);
        }
        if (TargetConsentPlugItem != null)
        {
            ConsentPlugItem target = TargetConsentPlugItem;
            TargetConsentPlugItem = null;
            target.TargetConsentPlugItem = null;
            target.ClientPlugOut();
        }
        OnUnDetected();
    }
    #endregion Plug

    #region Pool
    public void OnSpawned()
    {
        TargetConsentPlugItem = null;
        _isDetected = false;
        _canPlugIn = true;
    }

    /// <summary>
    /// Unplugging here also unlinks the partner, so no live item keeps pointing at a pooled one.
    /// </summary>
    public void OnDespawned()
    {
        ClientPlugOut();
        PoolManager.Release(_rope);
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
    #endregion Pool

    #region StartPos

    [ClientRpc]
    public void SetStartPos(Vector3 position)
    {
        // Each call spawns a rope at the new anchor and restarts the physics loop. The new token
        // source is linked to the destroy token, so destroying the object also ends the loop.
        _startPos = position;
        StartRopePhysics();
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = CancellationTokenSource
            .CreateLinkedTokenSource(this.GetCancellationTokenOnDestroy());
        RopePhysicsTask(_cts.Token).Forget();
    }

    /// <summary>
    /// Does nothing until SetStartPos has created a rope. After that, it moves the rope and the
    /// leash anchor together.
    /// </summary>
    public void ChangeStartPos(Vector3 position)
    {
        if (_rope == null)
        {
            return;
        }
        _rope.transform.position = position;
        _startPos = position;
    }
    #endregion StartPos

    #region PlugOutStop
    private async UniTask PlugOutAsync()
    {
        _canPlugIn = false;
        var forwardVector = _isRight ? Vector3.right : Vector3.left;
        // Throws the item 3 units in the direction it faces.
        Item.ThrowToPoint(Item.transform.position + (forwardVector * 3), 0.3f, 8, false, 0);
        await UniTask.WaitForSeconds(2);
        _canPlugIn = true;
    }
    #endregion PlugOutStop

    #region Rope
    private async UniTask RopePhysicsTask(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            await UniTask.Yield(PlayerLoopTiming.FixedUpdate, token);
            // Once detected, the item is held at its snap target every physics step.
            if (_isDetected)
            {
                SetPosition(_targetPosition);
            }
            else if (!IsPluggedIn)
            {
                Vector3 ropeEndPoint = _centerTransform.position;

                Vector3 direction = ropeEndPoint - _startPos;
                float currentDistance = direction.magnitude;

                // The leash is _springRange while the item is held and _ropeLength otherwise. It
                // doubles with one room player or fewer.
                float maxLength = Item.IsHeld ? _springRange : _ropeLength;
                if (PlayerManager.RoomPlayerCount <= 1)
                {
                    maxLength *= 2;
                }
                bool isOverLength = currentDistance > maxLength;
                if (isOverLength)
                {
                    Vector3 dir = -direction.normalized;
                    // The pull grows with the overshoot. Start (0,0), center (6,0), unheld length
                    // 4, _pullForce 5 and fixedDeltaTime 0.02 move the item 0.2 toward the anchor,
                    // to (5.8,0).
                    float stretchDistance = currentDistance - maxLength;

                    Vector3 pullForceVec = dir * (stretchDistance * _pullForce);

                    Vector3 newPosition = ropeEndPoint + pullForceVec * Time.fixedDeltaTime;
                    SetPosition(newPosition);
                }
            }
        }
    }

    private void StartRopePhysics()
    {
        _rope = PoolManager.Get(_ropePrefab.Value, _startPos, Quaternion.identity);
        // The rope spans from the wire point to its own transform at the anchor.
        _rope.FirstTransform = _wirePoint.transform;
        _rope.SecondTransform = _rope.transform;
        // The drawn rope is 70% of the leash. A _ropeLength of 4 gives 2.8.
        _rope.Length = _ropeLength * 0.7f;
    }
    #endregion Rope
    #endregion Method
}
