/*
 * When the item is destroyed, the server picks one configured break event by weight, from those
 * whose CanExecute returns true, and runs it at the item's position. A flag limits this to once
 * per life. OnDespawned resets the flag, so a reused pooled instance can break again. Selecting
 * the object in the editor draws every configured event's gizmo.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.Pool;

[RequireComponent(typeof(BreakHandle))]
public class BreakedEventItem : DamagedItemEvent
{
    [SerializeField]
    private List<EventEntry> _events = new List<EventEntry>();

    /// <summary>
    /// Guards against OnDestroyed arriving more than once before despawn.
    /// </summary>
    private bool _isDestroyed;

    public override void Start()
    {
        base.Start();

        if (_events.Count == 0)
        {
            Debug.LogWarning($"[{nameof(BreakedEventItem)}] {gameObject.name}에 이벤트가 없습니다.", this);
        }
    }

    #region DEBUG

    private void OnDrawGizmosSelected()
    {
        // 이벤트 목록이 존재하는지 확인
        if (_events == null || _events.Count == 0)
            return;

        // 모든 EventEntry를 순회하며 Gizmo 그리기 호출
        foreach (var entry in _events)
        {
            if (entry?.eventComponent != null)
            {
                // 객체의 현재 위치(transform.position)를 기준으로 그리도록 전달
                entry.eventComponent.DrawGizmos(transform.position);
            }
        }
    }
    #endregion

    public override void OnDespawned()
    {
        // Reset before the base despawn, so the next spawn from the pool starts unbroken.
        _isDestroyed = false;
        base.OnDespawned();
    }

    protected override void OnDestroyed(AttackEvent attackEvent)
    {
        if (_isDestroyed)
            return;

        _isDestroyed = true;

        // Clients and empty lists skip the event but still run the base destruction.
        if (NetworkServer.active && _events.Count > 0)
        {
            ExecuteRandomEvent(attackEvent);
        }
        
        base.OnDestroyed(attackEvent);
    }
    
    [Server]
    private void ExecuteRandomEvent(AttackEvent attackEvent)
    {
        // A pooled temporary list, returned when the method exits through the using declaration.
        using var _ = ListPool<EventEntry>.Get(out var executableEvents);

        // 실행 가능한 이벤트만 필터링
        foreach (var entry in _events)
        {
            if (entry?.eventComponent != null && entry.eventComponent.CanExecute())
            {
                executableEvents.Add(entry);
            }
        }

        if (executableEvents.Count == 0)
        {
            Debug.LogWarning($"[{nameof(BreakedEventItem)}] {gameObject.name}에 실행 가능한 이벤트가 없습니다.", this);
            return;
        }

        // 전체 가중치 계산
        float totalWeight = 0f;
        foreach (var entry in executableEvents)
        {
            totalWeight += entry.weight;
        }

        // If every weight is zero, nothing runs.
        if (totalWeight <= 0)
        {
            Debug.LogWarning($"[{nameof(BreakedEventItem)}] {gameObject.name}의 전체 가중치가 0 이하입니다.", this);
            return;
        }

        // 가중치 기반 랜덤 선택
        float randomValue = Random.Range(0f, totalWeight);
        float cumulativeWeight = 0f;
        EventEntry selectedEntry = null;

        foreach (var entry in executableEvents)
        {
            cumulativeWeight += entry.weight;
            if (randomValue < cumulativeWeight)
            {
                selectedEntry = entry;
                break;
            }
        }

        if (selectedEntry?.eventComponent != null)
        {
            selectedEntry.eventComponent.Execute(transform.position, attackEvent);
        }
    }

    [System.Serializable]
    public class EventEntry
    {
        [Tooltip("실행할 이벤트 컴포넌트")]
        public BreakedEvent eventComponent;

        [Tooltip("이벤트 발생 가중치 (높을수록 자주 발생)")]
        [Min(0)]
        public float weight = 1f;
    }
}
