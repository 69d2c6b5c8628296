/*
 * Stage door that, once placed and planted, checks on the server each frame whether the player
 * returned by Daddy stands in its doorway. It opens its animation as he approaches and hands
 * itself to the map production director when he enters. The isLocked property, watched from
 * OnStartClient, closes the door when set and restarts the time attack when cleared. SetTimer
 * gives SpawnChain to the time attack UI as its callback, and the chain's completed pull opens the
 * door, draws the player toward the spawn point and enters. OnSpawned and OnDespawned reset the
 * entry flag, push task and open state so the pooled object can be reused.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using R3;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Serialization;

namespace _02.Scripts.Entity.Item
{
    /// <summary>
    /// 스테이지 문 (스테이지 이동 or 버프 변경)
    /// </summary>
    public class StageDoorItemEvent : ItemEventBehaviour, IPoolable
    {
        [FormerlySerializedAs("_changeParent")]
        [SerializeField] private bool changeParent = true;
        /// <summary>
        /// Cleared by OnGotCloser; after that, neither entry nor open-state changes happen until
        /// OnSpawned sets it again.
        /// </summary>
        private bool _isInteractable = true;
        /// <summary>
        /// Animator parameter hashes computed once: Open is the proximity bool, OpenNow is set by
        /// SpawnChain, and Enter is the trigger fired on entry.
        /// </summary>
        private static readonly int OpenHash = Animator.StringToHash("Open");
        private static readonly int OpenNowHash = Animator.StringToHash("OpenNow");
        private static readonly int EnterHash = Animator.StringToHash("Enter");
        [FormerlySerializedAs("_ropeColor")]
        [SerializeField]
        private Color ropeColor = Color.white;
        /// <summary>
        /// Found among the children in OnStartClient; the null-conditional calls keep every
        /// animator write optional.
        /// </summary>
        private CustomNetworkAnimator _animator;
        [FormerlySerializedAs("_bindType")]
        [SerializeField] private BindType bindType;
        public BindType BindType => bindType;

        [FormerlySerializedAs("NextMapEnum")] public MapContainer.MapEnum nextMapEnum;
        [FormerlySerializedAs("PlayableAsset")] public PlayableAsset playableAsset;
        [FormerlySerializedAs("VineTransform")] public Transform vineTransform; // 덩굴 트랜스폼
        [FormerlySerializedAs("PlayerSpawnPoint")] public Transform playerSpawnPoint;
        private global::Player _player;
        /// <summary>
        /// Caches PlayerManager.Daddy and looks it up again whenever the cached player is missing
        /// or destroyed, using Unity's object truthiness.
        /// </summary>
        public global::Player Daddy => _player = _player ? _player : PlayerManager.Daddy;
        [FormerlySerializedAs("IsConnected")] [HideInInspector]
        public bool isConnected;
        [FormerlySerializedAs("VineStartTransform")] public Transform vineStartTransform;
        /// <summary>
        /// While true, OnGotCloser and SetTimer return early and Update leaves the open state
        /// alone.
        /// </summary>
        public SerializableReactiveProperty<bool> isLocked = new(false);
        
        public bool PlayTimerOnUnlock = true;
        
        /// <summary>
        /// Mirrors the Open animator bool so that ApplyDoorOpen writes only on a change.
        /// </summary>
        private bool _isOpened;
        protected bool IsPlanted; // 다른 오브젝트에 문이 늦게 생겨 게임 진행이 멈추는 것을 방지

        /// <summary>
        /// With the defaults 0.5 and 0.7, TryGetClampPoint lets the player stand at most 0.5 - 0.35
        /// = 0.15 units from the spawn point.
        /// </summary>
        [SerializeField] private float _chainDistance = 0.5f;
        [SerializeField] private float _bodyWidth = 0.7f;
        
        public override void OnStartClient()
        {
            base.OnStartClient();
            _animator = GetComponentInChildren<CustomNetworkAnimator>();
            isConnected = true;
            // Disposing the old bag before subscribing keeps a repeated OnStartClient from
            // stacking lock handlers.
            _disposables.Dispose();
            _disposables = new();
            // R3 pushes the current value on subscribe, so an unlocked door with PlayTimerOnUnlock
            // starts its timer right here; the door is passed as state instead of being captured.
            isLocked.Subscribe(this, (locked, state) =>
            {
                if (locked)
                {
                    if (state._isOpened)
                    {
                        state.ApplyDoorOpen(false);
                    }
                }
                else
                {
                    if(state.PlayTimerOnUnlock)
                        state.SetTimer();
                }
            }).AddTo(ref _disposables);
        }

        protected override void Awake()
        {
            base.Awake();
            _doorAnimationEvent = GetComponentInChildren<DoorAnimationEvent>();
            if (_doorAnimationEvent != null)
            {
                // Placement animation events: placement pushes players once, and the force-go
                // event starts the timed push that ends by planting the door.
                _doorAnimationEvent.OnDoorPlacedEvent += PushPlayers;
                _doorAnimationEvent.ForceCanGoNowEvent += CanGoNow;
            }
        }

        private DoorAnimationEvent _doorAnimationEvent;
        private Vine _vine; // 생성된 덩굴
        public event Action<StageDoorItemEvent> OnSpawnChain;

        private DisposableBag _disposables = new();

        public void SpawnChain()
        {
            OpenNow(); // 문열림 + 몬스터 리스폰
            LivingEntityManager.ReviveAll(false);
            var vineObj =
                CyvaVan.Data.Database.Search<global::Data.Entity>("Entity_InvisibleChain_169")
                    .Spawn(vineTransform.position, Quaternion.identity);
            _vine = vineObj.GetComponentInChildren<Vine>();
            // The chain uses the same _chainDistance that TryGetClampPoint uses for its radius.
            vineObj.GetComponent<DoorVine>().SetDistance(_chainDistance);
            _vine.SetStartPos(vineStartTransform.position); // 레일과 호출 위치를 맞추기위해 시작 좌표를 할당
            _vine.bodyEndColor = ropeColor;
            // OnVinePullCompleted removes itself, so completion is handled once per spawned chain.
            _vine.OnVinePullCompleted += OnVinePullCompleted;
            OnSpawnChain?.Invoke(this);
        }

        private void OnVinePullCompleted()
        {
            if (_vine != null)
            {
                _vine.OnVinePullCompleted -= OnVinePullCompleted;
            }

            VinePullEndTask().Forget();
        }
        
        /// <summary>
        /// Opens the door; with no Daddy player it stops there, otherwise it moves him to the
        /// clamped point if needed and then enters.
        /// </summary>
        private async UniTask VinePullEndTask()
        {
            // 문열기
            ApplyDoorOpen(true);
            var player = PlayerManager.Daddy;
            if (player == null) return;
            
            var clampedPosition = player.transform.position;
            try
            {
                if (TryGetClampPoint(player.transform.position, out clampedPosition))
                {
                    // 이동
                    await player.Move.MoveToTarget(clampedPosition, 0.1f);
                }
            }
            finally
            {
                // Because this runs in finally, the player is snapped to the clamped point and
                // entry is attempted even if the move throws or is canceled. When no clamp was
                // needed, clampedPosition is his own position.
                player.transform.position = clampedPosition;
                // 다음 스테이지로 이동
                OnGotCloser(); // 오브젝트 비활성화

            }
        }

        /// <summary>
        /// Measures only horizontal distance, since y is zeroed. Example with maxDist 0.15, spawn
        /// point (2, 1) and player (3, 4): the offset (1, 0) is longer than 0.15, so the result is
        /// (2.15, 1, 0), at the spawn point's height with z of 0. A player already within 0.15 is
        /// returned unchanged.
        /// </summary>
        private bool TryGetClampPoint(Vector3 position, out Vector3 clampedPosition)
        {
            // 위치 제한
            var offset = position - playerSpawnPoint.position;
            offset.y = 0;
            var maxDist = _chainDistance - _bodyWidth / 2f;
            if (offset.magnitude > maxDist)
            {
                clampedPosition = (Vector2)playerSpawnPoint.position +
                                  Vector2.ClampMagnitude(offset, maxDist);
                return true;
            }
            
            clampedPosition = position;
            return false;
        }

        public void SetTimer(float time = 40f)
        {
            // A locked door starts no timer; otherwise the 40 second default goes to the time
            // attack UI with SpawnChain as its callback.
            if(isLocked.CurrentValue) return;
            NetworkSingleton<TimeAttackUI>.Instance.TimeAttackStart(time, SpawnChain);
        }

        /// <summary>
        /// Picking up the door does nothing; entry is driven by Update and by the chain.
        /// </summary>
        protected override void OnPickup(object sender, ItemEventArgs e)
        {
        }

        public virtual void ProductionFunc(int index)
        {
        }

        public virtual void ProductionFunc2()
        {
        }

        /// <summary>
        /// 다른 문으로 이동 혹은 보상 UI등장
        /// </summary>
        public virtual void OnGotCloser()
        {
            // At most once per spawn and never while locked: _isInteractable is cleared before the
            // timer stop, revive and production play, so later Update calls return here.
            if (!_isInteractable)
                return;
            if (isLocked.CurrentValue) return;
            _isInteractable = false;
            // 타이머 비활성화
            NetworkSingleton<TimeAttackUI>.Instance.StopTimeAttack(false);

            // 적이랑 부딛혀서 이거 켜지는거 방지
            LivingEntityManager.ReviveAll(false);

            NetworkSingleton<MapProductionDirector>.Instance.Play(this, changeParent);

            _animator?.SetTrigger(EnterHash);
        }

        protected void ApplyDoorOpen(bool open)
        {
            // Ignored after entry and when the state is unchanged, so Update can call it every
            // frame without resetting the animator.
            if (!_isInteractable)
                return;
            if (open == _isOpened) return;
            _isOpened = open;
            _animator?.SetBool(OpenHash, open);
        }

        protected virtual void Update()
        {
            // Runs only when the door is planted, a server is active, and Daddy exists, holds no
            // item, is grounded and his state allows entering.
            if (!IsPlanted) return;
            if(!NetworkServer.active) return;
            if (Daddy == null) return;
            if (Daddy.Item.IsHeld) return; // 아이템 들고있으면 패스
			if (!Daddy.Item.IsGrounded) return; // 공중에 떠있으면 패스
            if(!Daddy.State.CanDoorIn) return;
            
            var offset = transform.position - Daddy.ScaleController.transform.position;
            // Closeness is tested on the raw offset; the y scaling below affects only the open
            // radius.
            var isCloseEnough = IsCloseEnough(offset);
            // Dividing y by 0.6 stretches vertical distance. An offset of (3, 2.4) becomes (3, 4),
            // whose length 5 is not under 5, so the door closes; (3, 2.3) gives about 4.87, so it
            // opens.
            offset.y /= 0.6f;

            if (isCloseEnough)
            {
                // A dead player in the doorway neither enters nor changes the open state.
                if (!Daddy.IsDead)
                {
                    OnGotCloser();
                }
            }
            else if(!isLocked.CurrentValue)
            {
                ApplyDoorOpen(offset.magnitude < 5f);
            }
        }

        /// <summary>
        /// Offset is door minus player, so the player must be within 0.7 horizontally, with the
        /// door between 0.1 below and about 0.338 above his scale controller.
        /// </summary>
        protected virtual bool IsCloseEnough(Vector3 offset)
        {
            if (Mathf.Abs(offset.x) < 0.7f)
            {
                var y = offset.y;
                return y > -0.1f && y < 0.3379642f;
            }
            return false;
        }

        private CancellationTokenSource _pushCts;

        public virtual void OnSpawned()
        {
            // Cancels any push task left from the object's previous use before resetting the
            // flags.
            _pushCts?.Cancel();
            _pushCts?.Dispose();
            _pushCts = null;

            IsPlanted = false; // 문이 생성될 때 false로 초기화
            _isInteractable = true;
            isConnected = false;
            PlayTimerOnUnlock = true;
            // Saved so that OnAniStart can restore it after the door is parked at (-1000, 0).
            originalPosition = transform.position;
            transform.position = new Vector3(-1000f, 0f); // 초기 위치로 설정, 오브젝트 풀링 초기화라 부모 이동시 문이 원하는 위치에 도착해 있어서 강제로 초기 위치 설정
        }

        /// <summary>
        /// Each player within 2 units is thrown to a point 3 units from the door along the
        /// door-to-player direction; a player exactly at the door gets a zero direction and lands
        /// on the door.
        /// </summary>
        public void PushPlayers()
        {
            // 2거리 내의 플레이어를 밀쳐냄
            foreach (var target in EntityManager.GetAttackTargetsInRange(EntityType.Player,
                         2f, transform.position))
            {
                if(target is not global::Player entity) continue;
                // 날리기
                var diff = (entity.transform.position - transform.position).normalized;
                entity.Item.ThrowToPoint(transform.position + diff * 3f, 0.5f, 8f, false);
            }
        }
        
        /// <summary>
        /// Restarting cancels any earlier run, so only the latest one can set IsPlanted.
        /// </summary>
        public virtual void CanGoNow()
        {
            _pushCts?.Cancel();
            _pushCts?.Dispose();
            _pushCts = new CancellationTokenSource();
            PushPlayersForDuration(_pushCts.Token).Forget();
        }

        /// <summary>
        /// Pushes roughly every 0.1 seconds while the summed steps stay under 0.4, then plants the
        /// door so Update starts checking. Cancellation by OnSpawned, OnDespawned or a new CanGoNow
        /// returns without planting.
        /// </summary>
        private async UniTaskVoid PushPlayersForDuration(CancellationToken ct)
        {
            for (float elapsed = 0f; elapsed < 0.4f; elapsed += 0.1f)
            {
                if (ct.IsCancellationRequested) return;
                PushPlayers();
                try
                {
                    await UniTask.WaitForSeconds(0.1f, cancellationToken: ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
            if (!ct.IsCancellationRequested)
            {
                IsPlanted = true;
            }
        }

        public void OnDespawned()
        {
            _pushCts?.Cancel();
            _pushCts?.Dispose();
            _pushCts = null;
            // Closes the door, drops all OnSpawnChain subscribers and leaves the wave manager if
            // one exists, so a reused door starts clean.
            _animator?.SetBool(OpenHash, false);
            _isOpened = false;
            OnSpawnChain = null;
            if (NetworkSingleton<WaveManager>.IsExist)
                NetworkSingleton<WaveManager>.Instance.RemoveDoor(this);
        }

        public void OpenNow()
        {
            _animator?.SetBool(OpenNowHash, true);
        }

        private void OnDrawGizmos()
        {
            // Editor gizmo: a red line of half-length _chainDistance through the player spawn
            // point.
            Gizmos.color = Color.red;
            var pos = playerSpawnPoint.position;
            var dir = Vector3.right * _chainDistance;
            Gizmos.DrawLine(pos - dir, pos + dir);
        }

        /// <summary>
        /// Stored as a Vector2, so restoring it in OnAniStart sets z to 0.
        /// </summary>
        private Vector2 originalPosition;

        public void OnAniStart()
        {
            // 부모로 바뀌었어도 좌표는 월드 좌표임
            transform.position = originalPosition;
        }

        public void LockDoor(bool isLock)
        {
            // Goes through isLocked so that the subscription made in OnStartClient reacts.
            isLocked.Value = isLock;
        }
    }
}
