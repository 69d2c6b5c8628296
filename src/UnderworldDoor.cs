/*
 * Runs a pooled, networked door that sends the players to the next underworld room. On each enable
 * the door registers in a static list, and inside the underworld it rolls its next room by
 * weighted random over door and floor ratios. Unlocking can start a time attack whose callback
 * spawns a chain vine; a completed pull opens the door and enters it. Once planted, the server's
 * Update watches the Daddy player: touching the door's collider triggers entry, and being near it
 * opens it. Pool callbacks reset state, park the door off-screen until OnAniStart, and cancel the
 * push loop.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan.Data;
using CyvaVan.Util;
using Floor;
using R3;
using Data.Underworld;
using Mirror;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Serialization;

public class UnderworldDoor : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    /// <summary>
    /// Key used to look up the RoomRatioByDoor record in GetNextMap.
    /// </summary>
    public string doorId;
    [FormerlySerializedAs("PlayableAsset")] public PlayableAsset playableAsset;
    [FormerlySerializedAs("PlayerSpawnPoint")] public Transform playerSpawnPoint;
    [FormerlySerializedAs("VineTransform")] public Transform vineTransform;
    private Player _player;
    [FormerlySerializedAs("IsConnected"), HideInInspector]
    public bool isConnected = false;
    [FormerlySerializedAs("VineStartTransform")] public Transform vineStartTransform;
    private CustomNetworkAnimator _animator;
    private DoorAnimationEvent _doorAnimationEvent;
    /// <summary>
    /// Gates Update. It becomes true only after the push loop started by CanGoNow runs its full
    /// duration without cancellation, and OnSpawned clears it.
    /// </summary>
    protected bool IsPlanted = false;
    [FormerlySerializedAs("_changeParent"), SerializeField] private bool changeParent = true;

    /// <summary>
    /// Cleared on the first successful OnGotCloser, so entry runs once per spawn. While cleared,
    /// ApplyDoorOpen also ignores all calls.
    /// </summary>
    private bool _isInteractable = true;

    [FormerlySerializedAs("_ropeColor"), SerializeField]
    private Color ropeColor = Color.white;

    /// <summary>
    /// Static registry of enabled doors, maintained by OnEnable and OnDisable and emptied by
    /// ClearAllDoors.
    /// </summary>
    private static readonly List<UnderworldDoor> _allDoors = new();
    /// <summary>
    /// Mirrors the last value written to the Open animator bool, so ApplyDoorOpen can skip repeated
    /// writes.
    /// </summary>
    private bool _isOpened = false;

    [FormerlySerializedAs("_bindType"), SerializeField]
    private BindType bindType;

    private static readonly int OpenHash = Animator.StringToHash("Open");
    private static readonly int OpenNowHash = Animator.StringToHash("OpenNow");
    private static readonly int EnterHash = Animator.StringToHash("Enter");
    [SerializeField]
    protected GameObject MaskGameObject; 
    [SerializeField] protected float FloorAngle = 45f;
    protected const float JumpTime = 0.7f;
    [SerializeField] protected Transform Center;
    [SerializeField] protected Collider2D Collider2D;
    [SerializeField] protected float CloseEnoughDistance = 0.1f;
    public bool PlayTimerOnUnlock = true;
    /// <summary>
    /// Seconds handed to the time attack; stays 100 unless SetTime is called.
    /// </summary>
    private float _time = 100f; 
    public SerializableReactiveProperty<bool> isLocked = new SerializableReactiveProperty<bool>(false);
    private Vine _vine;
    private DisposableBag _disposables = new();

    public static void ClearAllDoors()
    {
        // Iterates a copy because a release can disable the door, and OnDisable then removes it
        // from _allDoors. Players are detached before each release in case a door transition
        // parented them to that door.
        foreach (var door in _allDoors.ToArray())
        {
            if (door == null)
                continue;

            foreach (var player in PlayerManager.Players)
                player.transform.SetParent(null);

            NetworkPoolManager.Release(door);
        }

        _allDoors.Clear();
    }

    public Data.Underworld.Room NextMap { get; private set; }

    /// <summary>
    /// Lazily caches PlayerManager.Daddy. When no player is found it throws
    /// InvalidOperationException instead of returning null.
    /// </summary>
    protected Player Daddy
    {
        get
        {
            var player = _player ?? (_player = PlayerManager.Daddy);
            if (player == null)
                throw new InvalidOperationException();
            return player;
        }
    }

    public BindType BindType => bindType;

    /// <summary>
    /// |cos(FloorAngle)|, used to squash the gizmo circle vertically; the default 45 degrees gives
    /// about 0.707.
    /// </summary>
    protected float YRatio => Mathf.Abs(Mathf.Cos(FloorAngle * Mathf.Deg2Rad));

    public override void OnStartClient()
    {
        base.OnStartClient();
        _animator = GetComponentInChildren<CustomNetworkAnimator>();
        isConnected = true;

        // The static lambda gets the door through the state argument. Locking closes an open door,
        // and unlocking starts the timer when PlayTimerOnUnlock is set. R3 reactive properties
        // push their current value on subscribe, so a door that is unlocked at this point runs
        // SetTimer immediately.
        isLocked.Subscribe<bool, UnderworldDoor>(this, static (isLocked, state) =>
        {
            if (isLocked)
            {
                if (state._isOpened)
                    state.ApplyDoorOpen(false);
            }
            else if (state.PlayTimerOnUnlock)
            {
                state.SetTimer();
            }
        }).AddTo(ref _disposables);

        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.UnderworldDoor,
            AudioType = AudioType.SFX,
            Volume = 1.0f,
            MinDistance = 2.0f,
            MaxDistance = 16.0f,
            Position = transform.position,
            IsRandomPitch = true
        });
    }

    public void SetNextMap(Data.Underworld.Room nextMap)
    {
        NextMap = nextMap ?? throw new ArgumentNullException(nameof(nextMap));
    }

    protected virtual void Awake()
    {
        // Passes includeInactive as true, so an animation-event child that is currently inactive
        // is still found and wired.
        _doorAnimationEvent = GetComponentInChildren<DoorAnimationEvent>(true);
        if (_doorAnimationEvent != null)
        {
            _doorAnimationEvent.OnDoorPlacedEvent += PushPlayers;
            _doorAnimationEvent.ForceCanGoNowEvent += CanGoNow;
        }
    }

    private void OnEnable()
    {
        _allDoors.Add(this);

        // OnEnable runs each time a pooled door is reused. Outside the underworld the previous
        // NextMap stays as it was.
        if (NetworkSingleton<Underworld>.Instance.IsUnderworld.CurrentValue)
            NextMap = GetNextMap();
    }

    private void OnDisable()
    {
        _allDoors.Remove(this);
    }

    private void OnDestroy()
    {
        if (_doorAnimationEvent == null) return;
        // Unsubscribes the same handlers that Awake attached.
        _doorAnimationEvent.OnDoorPlacedEvent -= PushPlayers;
        _doorAnimationEvent.ForceCanGoNowEvent -= CanGoNow;
        if (NetworkSingleton<Underworld>.IsExist)
            NetworkSingleton<Underworld>.Instance.RemoveDoor(this);
    }

    private Data.Underworld.Room GetNextMap()
    {
        // Room weights come from the door's record, optionally adjusted per room by the current
        // floor's record. Rooms with inactive logic are filtered out, and then one room is drawn
        // with probability proportional to its weight.
        var roomRatioByDoor = Database.Search<RoomRatioByDoor>(doorId);
        if (roomRatioByDoor.MapRatios == null)
            throw new InvalidOperationException("MapRatios is null");

        var currentFloor = (int)NetworkSingleton<Underworld>.Instance.CurrentFloor.CurrentValue;
        RoomRatioByFloor floorData = null;
        try
        {
            // Any failure of the floor lookup is rethrown as a single InvalidOperationException.
            floorData = Database.Search<RoomRatioByFloor>(currentFloor.ToString());
        }
        catch
        {
            throw new InvalidOperationException("Floor data is null");
        }

        var validRatios = new Dictionary<string, float>();
        foreach (var (roomId, baseRatio) in roomRatioByDoor.MapRatios)
        {
            var finalRatio = baseRatio;
            if (floorData?.MapRatios != null && floorData.MapRatios.TryGetValue(roomId, out var floorStat))
                finalRatio = floorStat.Apply(baseRatio);

            // Rooms whose weight is zero or negative are dropped after floor adjustment.
            if (finalRatio <= 0) continue;

            // Skips a room whose entry or logic is inactive. If the lookup throws, the exception
            // is swallowed and the room is kept.
            try
            {
                var roomLogicBase = NetworkSingleton<Underworld>.Instance.UnderworldRatioController.Room.GetLogicByRoom(roomId);
                if (!roomLogicBase.Rooms.Where(r => r.Value.RoomId == roomId).FirstOrDefault().Value.IsActive)
                    continue;

                if (!roomLogicBase.IsActive)
                    continue;
            }
            catch (Exception)
            {
            }

            validRatios[roomId] = finalRatio;
        }

        if (validRatios.Count == 0)
            throw new InvalidOperationException($"No valid rooms for door {doorId} on floor {currentFloor}");

        // Roulette selection, e.g. weights A=2 and B=3 give a total of 5. With a roll of 3.5, the
        // check against A fails (3.5 is not below 2), the roll becomes 1.5, and 1.5 is below 3, so
        // B is chosen.
        float total = validRatios.Values.Sum();
        float random = UnityEngine.Random.Range(0, total);

        foreach (var (roomId, ratio) in validRatios)
        {
            if (random < ratio)
                return Database.Search<Data.Underworld.Room>(roomId);
            random -= ratio;
        }

        throw new InvalidOperationException("Failed to select a room");
    }

    public event Action<UnderworldDoor> OnSpawnChain;

    /// <summary>
    /// Time-attack callback. It forces the door open and revives entities. It then spawns the
    /// invisible-chain entity at vineTransform, anchors the vine at vineStartTransform, tints it,
    /// and listens for the pull to complete.
    /// </summary>
    private void SpawnChain()
    {
        OpenNow();
        LivingEntityManager.ReviveAll();
        var entity = Database.Search<Data.Entity>("Entity_InvisibleChain_169").Spawn(vineTransform.position, Quaternion.identity, null);
        _vine = entity.GetComponentInChildren<Vine>();
        _vine.SetStartPos(vineStartTransform.position);
        _vine.bodyEndColor = ropeColor;
        _vine.OnVinePullCompleted += OnVinePullCompleted;
        OnSpawnChain?.Invoke(this);
    }

    /// <summary>
    /// Opening and then entering the door. The handler is removed so a later pull on the same vine
    /// cannot fire twice.
    /// </summary>
    private void OnVinePullCompleted()
    {
        ApplyDoorOpen(true);
        OnGotCloser();
        if (_vine != null)
            _vine.OnVinePullCompleted -= OnVinePullCompleted;
        _vine = null;
    }

    public void SetTime(float time)
    {
        _time = time;
    }

    /// <summary>
    /// Does nothing while the door is locked; otherwise the time attack calls SpawnChain when it
    /// ends.
    /// </summary>
    public void SetTimer()
    {
        if (isLocked.CurrentValue)
            return;

        NetworkSingleton<TimeAttackUI>.Instance.TimeAttackStart(_time, SpawnChain);
    }

    private void OnDrawGizmos()
    {
        GizmosExtensions.DrawWireArc2(Center.position, new Vector3(1, 0, 0), 360, CloseEnoughDistance, 20, YRatio);
    }

    public virtual void ProductionFunc2()
    {
        MaskGameObject.SetActive(true);
    }

    public virtual void ProductionFunc(int index)
    {
        // Tweens the indexed player controller to Center over JumpTime (0.7 seconds) with an
        // out-sine ease.
        NetworkSingleton<UnderworldMapProductionDirector>.Instance.GetPlayerControllers[index].transform.DOMove(Center.position,
            JumpTime)
            .SetEase(Ease.OutSine);
    }

    /// <summary>
    /// Entry is single-fire and blocked while the door is locked. It stops the time attack, revives
    /// entities, hands off to the production director, and fires the Enter trigger.
    /// </summary>
    protected virtual void OnGotCloser()
    {
        if (!_isInteractable)
            return;
        if (isLocked.CurrentValue)
            return;

        _isInteractable = false;
        NetworkSingleton<TimeAttackUI>.Instance.StopTimeAttack(false);

        LivingEntityManager.ReviveAll();

        NetworkSingleton<UnderworldMapProductionDirector>.Instance.PlayDoorDirect(this, changeParent);
        _animator?.SetTrigger(EnterHash);
    }

    /// <summary>
    /// Ignored after entry and when the requested state already matches _isOpened.
    /// </summary>
    private void ApplyDoorOpen(bool open)
    {
        if (!_isInteractable)
            return;
        if (open == _isOpened)
            return;

        _isOpened = open;
        _animator?.SetBool(OpenHash, open);
    }

    protected virtual void Update()
    {
        // Runs only on the server, after the door is planted, while Daddy is not held and its
        // state allows entering a door.
        if (!IsPlanted)
            return;
        if (!NetworkServer.active)
            return;
        if (Daddy == null)
            return;
        if (Daddy.Item.IsHeld)
            return;
        if (!Daddy.State.CanDoorIn)
            return;

        var offset = transform.position - Daddy.ScaleController.transform.position;
        var isCloseEnough = IsCloseEnough(offset);
        // Vertical distance is stretched only for the open check below. For example, an offset of
        // (0, 3) becomes (0, 5), whose magnitude 5 is not below 5, so the door closes.
        // IsCloseEnough has already received the unscaled offset.
        offset.y /= 0.6f;
        if (isCloseEnough)
        {
            if (!Daddy.IsDead)
                OnGotCloser();
        }
        else
        {
            if (!isLocked.CurrentValue)
                ApplyDoorOpen(offset.magnitude < 5);
        }
    }

    /// <summary>
    /// Ignores offset. It measures from the edge of Daddy's circle collider to the closest point on
    /// this door's collider. For example, a centre distance of 0.5 with radius 0.45 leaves 0.05,
    /// which is below the default 0.1, so the result is true. Any other collider type gives false.
    /// </summary>
    protected virtual bool IsCloseEnough(Vector3 offset)
    {
        var isCloseEnough = false;
        if (Daddy.RootCollider is CircleCollider2D circleCollider2D)
        {
            var position = (Vector3)circleCollider2D.offset + circleCollider2D.transform.position;
            if ((Vector2.Distance(Collider2D.ClosestPoint(position), position) - circleCollider2D.radius) <
                CloseEnoughDistance)
            {
                isCloseEnough = true;
            }
        }

        return isCloseEnough;
    }

    public virtual void OnSpawned()
    {
        _pushCts?.Cancel();
        _pushCts?.Dispose();
        _pushCts = null;
        IsPlanted = false;
        _isInteractable = true;
        isConnected = false;
        _player = null;
        _isOpened = false;
        PlayTimerOnUnlock = true;
        // Remembers the placed position, then parks the door at x = -1000 until OnAniStart
        // restores it.
        _originalPosition = (Vector2)transform.position;
        transform.position = new Vector3(-1000, 0, 0);
        // Without an animator, the resets below are skipped, including reactivating
        // MaskGameObject.
        if (_animator == null)
            return;
        _animator.SetBool(OpenHash, false);
        _animator.SetBool(OpenNowHash, false);
        _animator.ResetTrigger(EnterHash);

        MaskGameObject.SetActive(true);
    }

    public void PushPlayers()
    {
        // Each player within 2 units is thrown to a point 3 units from the door, along the line
        // from the door to that player.
        var targets = EntityManager.GetAttackTargetsInRange(EntityType.Player, 2f, transform.position);
        foreach (var entity in targets)
        {
            if (entity is not Player player) continue;

            var throwDirection = (player.transform.position - transform.position).normalized;
            player.Item.ThrowToPoint(transform.position + throwDirection * 3, 0.5f, 8, false, 0);
        }
    }

    public virtual void CanGoNow()
    {
        // Hides the mask and restarts the push loop; any earlier loop is cancelled first, so only
        // one runs at a time.
        MaskGameObject.SetActive(false);
        _pushCts?.Cancel();
        _pushCts?.Dispose();
        _pushCts = new System.Threading.CancellationTokenSource();
        PushPlayersForDuration(_pushCts.Token).Forget();
    }

    private async UniTaskVoid PushPlayersForDuration(System.Threading.CancellationToken ct)
    {
        const float duration = 0.4f;
        const float interval = 0.1f;

        // Pushes players about every 0.1 seconds for roughly 0.4 seconds. Cancellation returns
        // early and leaves IsPlanted false.
        for (float elapsed = 0; elapsed < duration; elapsed += interval)
        {
            if (ct.IsCancellationRequested) return;
            PushPlayers();

            try
            {
                await UniTask.WaitForSeconds(interval, cancellationToken: ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        if (!ct.IsCancellationRequested)
            IsPlanted = true;
    }

    /// <summary>
    /// Cancels the push loop, closes the door, and drops every OnSpawnChain subscriber, so a reused
    /// door starts with none.
    /// </summary>
    public virtual void OnDespawned()
    {
        _pushCts?.Cancel();
        _pushCts?.Dispose();
        _pushCts = null;
        _animator?.SetBool(OpenHash, false);

        OnSpawnChain = null;
    }

    private void OpenNow()
    {
        _animator?.SetBool(OpenNowHash, true);
    }

    private Vector2 _originalPosition;
    private System.Threading.CancellationTokenSource _pushCts;

    /// <summary>
    /// Moves the door back from its parked position and clears players off that spot.
    /// </summary>
    public void OnAniStart()
    {
        transform.position = _originalPosition;
        PushPlayers();
    }

    /// <summary>
    /// Writing the reactive value runs the subscription set up in OnStartClient.
    /// </summary>
    public void SetLockDoor(bool isLock)
    {
        isLocked.Value = isLock;
    }
}
