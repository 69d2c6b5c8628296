/*
 * Pulls items on the server toward TargetTransform, or toward this object when none is set, and
 * relays positions to clients in RPC batches. While IsPulling is set, Update moves each eligible
 * item by a capped step. StartShakeAllJelly records matching items and jitters them.
 * SuperDrainAllJelly then stops the jitter, lerps those items to the target over
 * _superDrainDuration, and invokes the callback once all have arrived or been removed. The drain
 * advances only while IsPulling is true, since its timing is checked in PullItems.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Pool;

namespace Traits
{
    public class JellyPuller : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
    {
        [SerializeField] public Transform TargetTransform; // 끌어당길 타겟의 트랜스폼

        [Header("Linear Pull Settings")] public float PullForce = 1f; // 기본 끌어당기기 힘

        public bool IsPulling;
        /// <summary>
        /// Item ids this puller handles; an empty list lets the pull loop take every item, while
        /// StartShakeAllJelly then tracks none.
        /// </summary>
        [SerializeField] private List<string> _targetItemId = new List<string>();

        /// <summary>
        /// Non-null only while shaking; each ShakeJelly loop stops once it is cancelled or cleared.
        /// </summary>
        private CancellationTokenSource _jellyShakeCancellationTokenSource;
        
        // 슈퍼 드레인으로 끌려가는 젤리들
        private Dictionary<Item, Vector2> _superDrainedJellies = new Dictionary<Item, Vector2>();
        /// <summary>
        /// Seconds each tracked jelly takes to lerp from its recorded position, kept in the
        /// dictionary above, to the target.
        /// </summary>
        [SerializeField] private float _superDrainDuration = 1f;
        private System.Action _onSuperDrainComplete;
        private float _superDrainStartTime;
        /// <summary>
        /// True from SuperDrainAllJelly until the dictionary empties after the duration.
        /// </summary>
        private bool _isSuperDraining;

        public float CurrentPullForce => PullForce;

        protected virtual void Update()
        {
            if (!NetworkServer.active)
                return;

            var targetPosition = (TargetTransform != null) ? TargetTransform.position : transform.position;

            if (IsPulling)
            {
                PullItems(targetPosition);
            }
        }

        private async UniTask ShakeJelly(Item jelly)
        {
            // The jitter is centred on this position so offsets never accumulate.
            var startPosition = jelly.transform.position;

            // 플레이어가 아이템칸을 바라보고 있을때는 움직이지 않음
            jelly.OnClientUnHoldEvent += OnStartJellyDrain;
            // One-shot handler: when the jelly is released, the jitter centre moves to where it
            // was dropped, then the handler removes itself.
            void OnStartJellyDrain(object s, ItemEventArgs e)
            {
                startPosition = jelly.transform.position;
                jelly.OnClientUnHoldEvent -= OnStartJellyDrain;
            }
            
            while (_jellyShakeCancellationTokenSource != null &&
                   !_jellyShakeCancellationTokenSource.IsCancellationRequested)
            {
                await UniTask.WaitForSeconds(0.05f, cancellationToken: _jellyShakeCancellationTokenSource.Token);
                using (CollectionPool<List<Item>, Item>.Get(out var neededChanged))
                {
                    if (jelly != null)
                    {
                        // Held jellies are not moved, and continue still waits for the next 0.05 s
                        // tick.
                        if (jelly.IsHeld)
                            continue;
                        
                        // An offset of at most 0.05 units on XY, rolled again on each tick.
                        var rand = Random.insideUnitCircle * 0.05f;
                        jelly.transform.position = startPosition + new Vector3(rand.x, rand.y, 0);
                        // Each jelly sends its own one-item batch every tick.
                        neededChanged.Add(jelly);
                        BatchSend(neededChanged);
                    }
                }
            }
        }

        /// <summary>
        /// 화면 전체 젤리 제자리에서 떨게 하기
        /// </summary>
        public void StartShakeAllJelly()
        {
            if (!NetworkServer.active)
                return;

            // Cancelling first stops loops from an earlier call before new ones start.
            _jellyShakeCancellationTokenSource?.Cancel();
            _jellyShakeCancellationTokenSource = new CancellationTokenSource();

            // Rebuilt on each call so a later drain covers only the jellies tracked now.
            _superDrainedJellies.Clear();
            foreach (var item in ItemManager.Items)
            {
                if (!_targetItemId.Contains(item.Data.Id) ||
                    !item.IsAvailable)
                    continue;

                // Cleared for tracked jellies and set back when their drain ends or on despawn.
                item.isItemBounded = false;
                _superDrainedJellies[item] = item.transform.position;
                // Lets OnRemoveItem drop a removed jelly so the drain does not wait on it.
                item.OnRemoveEvent += OnRemoveItem;
                ShakeJelly(item).Forget();
            }
        }

        private void OnRemoveItem(object sender, ItemEventArgs e)
        {
            if (sender is Item item)
            {
                if (_superDrainedJellies.ContainsKey(item))
                {
                    _superDrainedJellies.Remove(item);
                }

                item.OnRemoveEvent -= OnRemoveItem;
            }
        }

        public void SuperDrainAllJelly(System.Action onComplete)
        {
            if (!NetworkServer.active)
                return;

            _onSuperDrainComplete = onComplete;
            
            // 진동 취소
            _jellyShakeCancellationTokenSource?.Cancel();
            // Nulling the source makes every ShakeJelly loop condition fail even after its current
            // wait.
            _jellyShakeCancellationTokenSource = null;
            
            // 슈퍼 드레인 시작 시간 기록
            _superDrainStartTime = Time.time;
            // PullItems measures drain progress from the start time recorded just above.
            _isSuperDraining = true;
        }

        [Server]
        private void PullItems(Vector3 position)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Void Traits.JellyPuller::PullItems(UnityEngine.Vector3)' called when server was not active");
                return;
            }
            using (CollectionPool<List<Item>, Item>.Get(out var neededChanged))
            {
                // 슈퍼 드레인 진행 시간 계산
                var elapsedTime = Time.time - _superDrainStartTime;
                // Runs from 0 at the drain start to 1 at the duration; with a 1 s duration and
                // 0.25 s elapsed, a jelly sits a quarter of the way from its recorded position.
                var t = elapsedTime / _superDrainDuration;

                foreach (var item in ItemManager.Items)
                {
                    // 슈퍼 드레인 시간이 지난 젤리들은 리스트에서 제거
                    if (_isSuperDraining && _superDrainedJellies.ContainsKey(item) && elapsedTime > _superDrainDuration)
                    {
                        // After the duration, a tracked jelly is dropped and rebound whatever the
                        // pickup checks say. The callback fires when the last one goes, and
                        // clearing _isSuperDraining keeps it from firing twice in one drain.
                        _superDrainedJellies.Remove(item);
                        item.isItemBounded = true;
                        if (_superDrainedJellies.Count == 0)
                        {
                            _isSuperDraining = false;
                            _onSuperDrainComplete?.Invoke();
                        }
                    }
                    else if (item.IsCanPickUp && !item.IgnorePush && item.IsGrounded &&
                        item.IsAvailable)
                    {
                        if (_targetItemId.Count <= 0 || _targetItemId.Contains(item.Data.Id))
                        {
                            // 선형 힘을 적용하여 끌어당기기
                            var linearPullForce = CalculateLinearPullForce(item.transform.position, position);

                            // 오브젝트가 타겟 지점을 넘치는 경우 정확히 타겟 지점으로 설정
                            if (linearPullForce.magnitude > (item.transform.position - position).magnitude)
                            {
                                // Example: PullForce 1 and deltaTime 0.02 give a 0.02 step, so an
                                // item 0.01 away lands exactly on the target.
                                linearPullForce = position - item.transform.position;
                            }

                            item.transform.position += linearPullForce;

                            // 슈퍼 드레인 진행 중일 때 시간 기반 추가 이동
                            if (_isSuperDraining && _superDrainedJellies.ContainsKey(item))
                            {
                                var timeBasedPosition = Vector2.Lerp(_superDrainedJellies[item], position, t);
                                // Replaces the linear step for drained jellies; assigning a
                                // Vector2 sets z to 0.
                                item.transform.position = timeBasedPosition;
                            }

                            neededChanged.Add(item);
                        }
                    }
                }

                // Covers a drain whose dictionary emptied through removals, so the callback still
                // fires after the duration.
                if (_isSuperDraining && _superDrainedJellies.Count == 0 && elapsedTime > _superDrainDuration)
                {
                    _isSuperDraining = false;
                    _onSuperDrainComplete?.Invoke();
                }

                BatchSend(neededChanged);
            }
        }

        private const int BatchSize = 20;
        private void BatchSend(List<Item> neededChanged)
        {
            var length = neededChanged.Count;
            // Example: 45 changed items go out as batches of 20, 20 and 5.
            for (var i = 0; i < length; i += BatchSize)
            {
                var count = System.Math.Min(BatchSize, length - i);
                var items = new Item[count];
                var positions = new Vector2[count];
                for (var j = 0; j < count; j++)
                {
                    var item = neededChanged[i + j];
                    items[j] = item;
                    positions[j] = item.transform.position;
                }

                RpcSyncPosition(items, positions);
            }
        }

        protected virtual void OnPullEntities(List<Entity> entities)
        {
        }
        
        // 선형 힘 계산 함수
        private Vector3 CalculateLinearPullForce(Vector3 targetPosition, Vector3 position)
        {
            // Points from the first argument to the second, scaled so an item moves PullForce
            // units per second.
            return (position - targetPosition).normalized * CurrentPullForce * Time.deltaTime;
        }

        [ClientRpc]
        private void RpcSyncPosition(Item[] item, Vector2[] position)
        {
            for (var i = 0; i < item.Length; i++)
            {
                // The arrays are parallel; entries that are null on the client are skipped.
                if (item[i] == null)
                    continue;
                item[i].transform.position = position[i];
            }
        }

        public void OnSpawned()
        {
        }

        public void OnDespawned()
        {
            // Restores the bound flag on every tracked jelly before the object is pooled.
            foreach (var item in _superDrainedJellies.Keys)
            {
                item.isItemBounded = true;
            }
            
            _jellyShakeCancellationTokenSource?.Cancel();
            _jellyShakeCancellationTokenSource = null;
        }
    }
}
