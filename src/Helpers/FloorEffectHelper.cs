using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Helpers
{
    /// <summary>
    /// Hits every entity inside this helper's burning floor areas once per tick, sorted into
    /// batches.
    /// </summary>
    public struct FloorEffectHelper : IDisposable
    {
        private Action<IEnumerable<Entity>> _callback;
        private EntityType _target;
        public GroupFart Effect;
        private float _delay;
        private int _batchSize;
        private CancellationTokenSource _cancellationTokenSource;
        private List<GroupFart> _farts;
        private HashSet<Entity> _entityDeduper;
        private List<Entity> _entityList;
        private List<Entity> _batchList;
        private LivingEntity _owner;

        /// <summary>
        /// Owner별 현재 활성화된 불 이펙트 개수를 추적합니다.
        /// </summary>
        private static readonly Dictionary<LivingEntity, int> _activeFlamesByOwner = new();

        /// <summary>
        /// 특정 Owner의 활성화된 불 이펙트가 있는지 확인합니다.
        /// </summary>
        public static bool HasActiveFlames(LivingEntity owner)
        {
            return _activeFlamesByOwner.TryGetValue(owner, out var count) && count > 0;
        }

        public static FloorEffectHelper Create(Action<IEnumerable<Entity>> callback, EntityType target,
            GroupFart effect, float delay = 0.5f, int batchSize = int.MaxValue,
            CancellationToken cancellationToken = default, LivingEntity owner = null)
        {
            // A loop starts when the helper is created. Dispose this helper to stop it.
            var helper = new FloorEffectHelper
            {
                _callback = callback,
                _target = target,
                Effect = effect,
                _delay = delay,
                _batchSize = batchSize,
                _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken),
                _farts = new List<GroupFart>(), // List 재사용을 위해 한 번만 생성
                _entityDeduper = new HashSet<Entity>(), // Dedupe용 HashSet
                _entityList = new List<Entity>(), // 중복 제거된 Entity 리스트
                _batchList = new List<Entity>(), // 배치 처리용 리스트
                _owner = owner
            };
            // Copies of this struct share the same lists and token source, so the running loop
            // sees fish spawned through the copy that is returned.
            helper.RunAsync().Forget();
            return helper;
        }

        private async UniTask RunAsync()
        {
            var token = _cancellationTokenSource.Token;

            // 지연 시간을 반복문 밖에서 한 번만 계산합니다.
            var delayMs = (int)(_delay * 1000);

            while (!token.IsCancellationRequested)
            {
                // 지연(Delay) 전에 스레드 풀로 전환하여 메인 스레드 부하를 줄입니다.
                await UniTask.SwitchToThreadPool();
                // Task.Delay throws when cancelled, and that exception ends the loop.
                await Task.Delay(delayMs, token);
                await UniTask.SwitchToMainThread(token);

                // While the game is paused (timeScale 0) no damage is dealt, but the loop keeps
                // ticking.
                if (Time.timeScale <= 0) continue;

                // 리스트 재사용을 위해 Clear
                _entityDeduper.Clear();
                _entityList.Clear();

                // 모든 Fart의 타겟을 모아서 중복 제거
                for (var f = 0; f < _farts.Count; f++)
                foreach (var entity in _farts[f].GetTargetsInRange())
                    if (_entityDeduper.Add(entity)) // 이미 추가된 Entity는 자동 무시
                        _entityList.Add(entity);

                // 배치 단위로 처리
                var totalCount = _entityList.Count;
                var start = 0;

                while (start < totalCount)
                {
                    // 현재 배치에 해당하는 원소만 _batchList에 복사
                    _batchList.Clear();
                    // For example, 250 entities with a batch size of 100 give batches of 100, 100
                    // and 50, each in its own frame.
                    var end = Math.Min(start + _batchSize, totalCount);
                    for (var i = start; i < end; i++)
                        _batchList.Add(_entityList[i]);

                    // 콜백 호출
                    _callback?.Invoke(_batchList);

                    // 아직 처리할 배치가 남았다면 다음 프레임으로 넘김
                    if (end < totalCount)
                        await UniTask.Yield(PlayerLoopTiming.Update, token);

                    start += _batchSize;
                }
            }
        }

        public GroupFart Spawn(Vector3 position, float range, float duration)
        {
            // Nearby areas of the same prefab fade out first, so stacked fires at one spot get
            // replaced instead of piling up.
            GroupFart.FadeOutNearby(position, Effect.gameObject.name, 0.25f);
            var effect = PoolManager.Get(Effect, position, Quaternion.identity);
            effect.Initialize(_target, range, duration);
            effect.OnDespawn += OnDespawn;
            _farts.Add(effect);

            // Owner별 불 이펙트 생성 추적
            if (_owner != null)
            {
                _activeFlamesByOwner.TryGetValue(_owner, out var count);
                // Adds one to this owner's count. A missing entry is read as 0.
                _activeFlamesByOwner[_owner] = count + 1;
            }

            return effect;
        }

        private void OnDespawn(GroupFart fart)
        {
            // The area is taken out of the list as it despawns, so the next tick stops hitting
            // from it.
            var removed = _farts.Remove(fart);

            // Owner별 불 이펙트 종료 추적
            if (removed && _owner != null && _activeFlamesByOwner.TryGetValue(_owner, out var count))
            {
                // The entry is removed at zero so HasActiveFlames is false and the dictionary does
                // not keep dead owners.
                if (count <= 1)
                    _activeFlamesByOwner.Remove(_owner);
                else
                    _activeFlamesByOwner[_owner] = count - 1;
            }
        }

        public void Dispose()
        {
            // 남은 farts 개수만큼 감소
            if (_owner != null && _farts != null && _activeFlamesByOwner.TryGetValue(_owner, out var count))
            {
                // Areas still alive at dispose have their count taken off here; the list is then
                // cleared so their despawn handlers do not take it off again.
                count -= _farts.Count;
                if (count <= 0)
                    _activeFlamesByOwner.Remove(_owner);
                else
                    _activeFlamesByOwner[_owner] = count;
            }

            _farts?.Clear();

            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }
}
