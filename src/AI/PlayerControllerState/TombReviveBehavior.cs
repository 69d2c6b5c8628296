using System.Collections.Generic;
using UnityEngine;
using ZLinq;

namespace AI.PlayerControllerState
{
    public class TombReviveBehavior : BaseAIBehavior
    {
        // 현재 목표 묘비
        private Item _currentTargetTombstone;
        private Player _currentTargetPinger; // 핑 대상 (묘비가 없을 때)

        // 이동 막힘(Stuck) 판단용 타이머 및 위치
        private Vector3 _lastRecordedPos;
        private const float StuckDuration = 3f;
        private const float StuckDistanceThreshold = 0.5f;

        // 묘비 먹기에 실패했을 때 재시도까지 대기할 쿨타임
        private const float EatRetryCooldown = 1.5f;

        // 진행 불가능한 목표(묘비, 핑 대상 등)를 다시 검색하지 않도록 블랙리스트 관리
        private const float BlacklistDuration = 10f;

        private readonly EatAction _eatAction = new();
        private readonly PickupItemAction _pickupItemAction = new();
        private readonly MoveToEntityAction _moveToEntityAction = new();

        // 고립 상태(Stuck) 시간 검사 타이머
        private float _stuckCheckTime = -1f;

        // 먹기 재시도 대기 종료 시간
        private float _eatFailedUntil = -1f;

        // 인스턴스 ID - 차단 종료 시간
        private readonly Dictionary<int, float> _blacklistedTargets = new();

        public TombReviveBehavior(bool isAggressive)
            : base(isAggressive ? float.PositiveInfinity : 5f, isAggressive) // 공격적 타입은 무제한 범위, 아니면 5m 범위 탐색
        {
        }

        public override void OnEnter(AIPlayerController controller)
        {
            base.OnEnter(controller);
            _currentTargetTombstone = null;
            _currentTargetPinger = null;
            _stuckCheckTime = -1f;
            _eatFailedUntil = -1f;
        }

        public override void OnUpdate()
        {
            if (IsCompleted) return;

            // 이동하는 동안 행동 변경 조건 검사
            if (CurrentAction == _moveToEntityAction)
            {
                // (1) NPC가 이동 막힘(Stuck) 상태에 빠지면 타겟 포기 (블랙리스트)
                if (IsMovementStuck())
                {
                    // A stuck target is blacklisted for BlacklistDuration seconds. Tombstones take
                    // priority when both a tombstone and a pinger reference are set.
                    if (_currentTargetTombstone != null)
                        _blacklistedTargets[_currentTargetTombstone.GetInstanceID()] = Time.time + BlacklistDuration;
                    else if (_currentTargetPinger != null)
                        _blacklistedTargets[_currentTargetPinger.GetInstanceID()] = Time.time + BlacklistDuration;

                    _currentTargetTombstone = null;
                    _currentTargetPinger = null;
                    DetermineNextAction();
                    return;
                }

                // (2) 묘비 접근 중일 때
                if (_currentTargetTombstone)
                {
                    if (!_currentTargetTombstone.gameObject.activeInHierarchy || !_currentTargetTombstone.IsGrounded || !_currentTargetTombstone.IsCanPickUp)
                    {
                        _currentTargetTombstone = null;
                        DetermineNextAction();
                        return;
                    }
                }
                // (3) 핑 대상 접근 중일 때
                else if (_currentTargetPinger)
                {
                    bool isNight = MonoSingleton<GameStateManager>.IsExist && MonoSingleton<GameStateManager>.Instance.IsNightTime.CurrentValue;

                    // 가까이 묘비가 있으면 우선권을 묘비에 줌
                    if (FindNearestTombstone(Controller.PlayerController.Player.transform.position, SearchRange, isNight, _blacklistedTargets) != null)
                    {
                        _currentTargetPinger = null;
                        DetermineNextAction();
                        return;
                    }

                    if (!NetworkSingleton<PingManager>.IsExist || _currentTargetPinger.IsDead || !NetworkSingleton<PingManager>.Instance.PingingPlayers.Contains(_currentTargetPinger))
                    {
                        _currentTargetPinger = null;
                        DetermineNextAction();
                        return;
                    }
                }
            }

            // Action Runner 실행
            base.OnUpdate();

            if (CurrentAction == null || CurrentAction.IsFinished)
            {
                // Eat 액션이 끝났을 때 묘비를 아직 들고 있으면 쿨타임 설정(먹기 실패로 간주)
                if (CurrentAction == _eatAction && _eatAction.IsFinished)
                {
                    var itemHolder = Controller.PlayerController.Player.ItemHolder;
                    if (itemHolder != null && itemHolder.IsHoldingItem)
                    {
                        Item held = itemHolder.HoldingItem;
                        if (held != null)
                        {
                            var heldData = held.Data;
                            if (heldData != null && heldData.Id == "Item_Tomb")
                            {
                                _eatFailedUntil = Time.time + EatRetryCooldown;
                            }
                        }
                    }
                }
                DetermineNextAction();
            }
        }

        /// <summary>
        /// 다음 행동 결정 (묘비 찾기 -> 핑 찍은 플레이어로 이동)
        /// </summary>
        private void DetermineNextAction()
        {
            // Clearing this means IsMovementStuck reports false until a new move records a start
            // time below.
            _stuckCheckTime = -1f; // 이동 시작 전 초기화

            Player player = Controller.PlayerController.Player;
            Vector3 currentPos = player.transform.position;

            // 이미 묘비를 들고 있다면
            var itemHolder = player.ItemHolder;
            if (itemHolder != null && itemHolder.IsHoldingItem)
            {
                Item held = itemHolder.HoldingItem;
                if (held != null)
                {
                    var heldData = held.Data;
                    if (heldData != null && heldData.Id == "Item_Tomb")
                    {
                        // 쿨다운 중이면 먹는 액션 생략 (묘비를 든 상태로 대기)
                        if (Time.time < _eatFailedUntil)
                        {
                            ChangeAction(null);
                            return;
                        }

                        ChangeAction(_eatAction);
                        return;
                    }
                }
            }

            // 쿨다운 만료 시 초기화
            _eatFailedUntil = -1f;

            bool isNight = MonoSingleton<GameStateManager>.IsExist && MonoSingleton<GameStateManager>.Instance.IsNightTime.CurrentValue;

            // 1. 가까운 묘비 탐색
            Item targetTombstone = FindNearestTombstone(currentPos, SearchRange, isNight, _blacklistedTargets);

            if (targetTombstone != null)
            {
                _currentTargetTombstone = targetTombstone;
                _currentTargetPinger = null;

                if (Vector2.Distance(currentPos, targetTombstone.transform.position) <= 1.5f)
                {
                    _stuckCheckTime = -1f; // 이동하지 않으므로 막힘 검사 안 함
                    _pickupItemAction.Initialize(targetTombstone);
                    ChangeAction(_pickupItemAction);
                }
                else
                {
                    _stuckCheckTime = Time.time; // 이동 시작 시간 기록
                    _lastRecordedPos = Controller.PlayerController.Player.transform.position;
                    _moveToEntityAction.Initialize(targetTombstone.transform, 1.5f, false);
                    ChangeAction(_moveToEntityAction);
                }
                return;
            }

            // 2. 묘비 없음: 핑을 찍은 플레이어 추적
            if (NetworkSingleton<PingManager>.IsExist && NetworkSingleton<PingManager>.Instance.PingingPlayers.Count > 0)
            {
                Player pinger = GetNearestPingingPlayer(currentPos, SearchRange);
                if (pinger != null)
                {
                    _currentTargetTombstone = null;
                    _currentTargetPinger = pinger;

                    // The pinger is approached only beyond 2 units. Within that range the bot
                    // idles next to them with a null action.
                    if (Vector2.Distance(currentPos, pinger.transform.position) > 2f)
                    {
                        _stuckCheckTime = Time.time; // 이동 시작 시간 기록
                        _lastRecordedPos = Controller.PlayerController.Player.transform.position;

                        // EatRetryCooldown (1.5) is used here as the stop distance for the move.
                        _moveToEntityAction.Initialize(pinger.transform, EatRetryCooldown, false);
                        ChangeAction(_moveToEntityAction);
                    }
                    else
                    {
                        _stuckCheckTime = -1f;
                        ChangeAction(null);
                    }
                    return;
                }
            }

            IsCompleted = true;
        }

        /// <summary>
        /// 고립된 상태(3초 이상 정지)인지 판단합니다. (Stuck Detection)
        /// </summary>
        private bool IsMovementStuck()
        {
            if (_stuckCheckTime < 0f) return false;

            Vector3 currentPos = Controller.PlayerController.Player.transform.position;
            float elapsedTime = Time.time - _stuckCheckTime;

            // 충분히 이동했다면 기준 위치와 시간을 갱신
            if (Vector3.Distance(currentPos, _lastRecordedPos) >= StuckDistanceThreshold)
            {
                _lastRecordedPos = currentPos;
                _stuckCheckTime = Time.time;
                return false;
            }

            // 거리 변화가 0.5m 미만 상태로 3초동안 유지됨 => 목표에 도달할 수 없이 막힌 상태로 판단
            return elapsedTime >= StuckDuration;
        }

        /// <summary>
        /// 현재 목표가 '묘비' 또는 '핑을 찍은 사람'이 발견되어 행동을 중단할 수 있는지 확인
        /// (성장 중이나 이동 중에도 중도 포기 검사를 위해 사용)
        /// </summary>
        public bool CanInterrupt(Vector3 playerPos, bool isNight)
        {
            if (FindNearestTombstone(playerPos, SearchRange, isNight, _blacklistedTargets) != null) return true;

            var itemHolder = Controller?.PlayerController?.Player?.ItemHolder;
            if (itemHolder != null && itemHolder.IsHoldingItem)
            {
                Item held = itemHolder.HoldingItem;
                if (held != null)
                {
                    var heldData = held.Data;
                    if (heldData != null && heldData.Id == "Item_Tomb")
                        return true;
                }
            }

            if (GetNearestPingingPlayer(playerPos, SearchRange) != null) return true;
            return false;
        }

        private Player GetNearestPingingPlayer(Vector3 center, float radius)
        {
            if (!NetworkSingleton<PingManager>.IsExist) return null;

            Player nearestPlayer = null;
            // The comparison uses <=, so among equal distances the later pinger in the list wins.
            float minDistanceSqr = float.IsPositiveInfinity(radius) ? float.MaxValue : radius * radius;
            Player self = Controller?.PlayerController?.Player;

            foreach (Player pinger in NetworkSingleton<PingManager>.Instance.PingingPlayers)
            {
                if (pinger == null || !pinger.gameObject.activeInHierarchy || pinger.IsDead || pinger == self) continue;

                // 블랙리스트 체크
                if (_blacklistedTargets.TryGetValue(pinger.GetInstanceID(), out float blockedUntil))
                {
                    if (Time.time < blockedUntil) continue; // 아직 보류 시간
                    _blacklistedTargets.Remove(pinger.GetInstanceID()); // 시간이 지났으면 해제
                }

                float distSqr = (pinger.transform.position - center).sqrMagnitude;
                if (distSqr <= minDistanceSqr)
                {
                    nearestPlayer = pinger;
                    minDistanceSqr = distSqr;
                }
            }
            return nearestPlayer;
        }

        private static Item FindNearestTombstone(Vector3 center, float radius, bool isNight, Dictionary<int, float> blacklist = null)
        {
            Item nearestTomb = null;
            float minDistanceSqr = float.IsPositiveInfinity(radius) ? float.MaxValue : radius * radius;

            bool foundPlayerTomb = false;
            // While anyone is pinging, AI tombstones are allowed at night too.
            bool hasPingers = NetworkSingleton<PingManager>.IsExist && NetworkSingleton<PingManager>.Instance.PingingPlayers.Count > 0;

            foreach (Item item in ItemManager.Items)
            {
                if (item == null || !item.gameObject.activeInHierarchy) continue;
                if (!item.IsCanPickUp || !item.IsGrounded) continue;
                if (item.Data.Id != "Item_Tomb") continue;

                // 블랙리스트(실패한 목표) 체크
                if (blacklist != null && blacklist.TryGetValue(item.GetInstanceID(), out float blockedUntil))
                {
                    if (Time.time < blockedUntil) continue; // 아직 보류 시간
                    blacklist.Remove(item.GetInstanceID());  // 시간이 지났으면 해제
                }

                var tombstone = item.GetComponent<Tombstone>();

                // '플레이어' 묘비 vs '일반 AI' 묘비 판별
                bool isPlayerTomb = tombstone != null && tombstone.Player != null && !tombstone.Player.IsAI;

                // 밤에는 AI 묘비 구출 금지
                // 핑을 찍은 사람이 있으면 밤에도 구출함
                if (isNight && !isPlayerTomb && !hasPingers)
                {
                    continue;
                }

                // 우선순위 판별: 플레이어 > 일반 AI
                if (foundPlayerTomb && !isPlayerTomb) continue;

                float distSqr = (item.transform.position - center).sqrMagnitude;

                // 처음 찾은 플레이어 묘비는 거리와 관계없이 우선 선택하고,
                // 그 외에는 가장 가까운 묘비를 선택
                if (!foundPlayerTomb && isPlayerTomb)
                {
                    foundPlayerTomb = true;
                    nearestTomb = item;
                    minDistanceSqr = distSqr;
                }
                else if (distSqr <= minDistanceSqr)
                {
                    nearestTomb = item;
                    minDistanceSqr = distSqr;
                }
            }
            return nearestTomb;
        }

        public override void OnDrawGizmos()
        {
            base.OnDrawGizmos();
        }
    }
}
