/*
 * Holds a monster's MonsterState as combinable flags and derives CanAttack and CanMove from them.
 * On the server, Awake subscribes to the LivingEntity's freeze, death, stat-init and grounded
 * events, and Update tracks the world-bound check. Every change goes through the MonsterState
 * setter, which raises both events locally and mirrors the value to clients by RPC. Clients only
 * receive values.
 */
using System;
using Movements;
using Mirror;
using UnityEngine;

public class MonsterStateController : LivingEntityComponent
{
    [SerializeField]
    private MonsterState _monsterState;

    public MonsterState MonsterState
    {
        get => _monsterState;
        private set
        {
            // Clients never write here; their value arrives through RpcInvokeMonsterStateChanged,
            // so calls from Update on a client are no-ops.
            if (!NetworkServer.active)
                return;
            if (_monsterState == value)
                return;

            _monsterState = value;
            OnMonsterStateChanged?.Invoke(_monsterState);
            OnRpcMonsterStateChanged?.Invoke(_monsterState);
            // Only OnRpcMonsterStateChanged fires on both sides; OnMonsterStateChanged is raised
            // on the server only.
            RpcInvokeMonsterStateChanged(_monsterState);
        }
    }


    public event Action<MonsterState>? OnMonsterStateChanged;
    public event Action<MonsterState>? OnRpcMonsterStateChanged;

    private LivingEntity _livingEntity;

    protected Attack Attack;
    private Movements.Kiting? _kiting;
    protected override void Awake()
    {
        _livingEntity = GetComponent<LivingEntity>();
        if (NetworkServer.active)
        {
            _livingEntity.OnFreezeChanged += OnFreezeChanged;
            _livingEntity.OnServerDeadEvent += OnDead;
            _livingEntity.OnInitStatEvent += OnInitStat;
            _livingEntity.OnIsGroundedChanged += OnIsGroundedChanged;
        }
        Attack = GetComponent<Attack>();
        _kiting = GetComponent<Movements.Kiting>();
    }
    [ClientRpc]
    private void RpcInvokeMonsterStateChanged(MonsterState monsterState)
    {
        // On a host, the server setter has already stored the value and raised the event, so the
        // RPC is ignored to avoid raising it twice.
        if (NetworkServer.active)
            return;
        _monsterState = monsterState;
        OnRpcMonsterStateChanged?.Invoke(monsterState);
    }

    private void OnIsGroundedChanged(bool isGround)
    {
        SetStateByBool(isGround, MonsterState.IsGround);
    }

    private void OnInitStat()
    {
        // Assigning None replaces the whole value and clears every flag, including Dead.
        MonsterState = MonsterState.None;
    }

    private void OnDead(AttackEvent attackEvent)
    {
        AddStateCondition(MonsterState.Dead);
    }

    private void OnFreezeChanged(bool freeze)
    {
        SetStateByBool(freeze, MonsterState.Freeze);
    }

    private void Update()
    {
        // Runs every frame; the setter's equality check stops unchanged results from raising
        // events.
        SetStateByBool(WorldBound.IsIn(_livingEntity.transform.position, 2), MonsterState.IsIn);
    }

    private void SetStateByBool(bool value, MonsterState monsterState)
    {
        if (value)
        {
            AddStateCondition(monsterState);
        }
        else
        {
            RemoveStateCondition(monsterState);
        }
    }

    public void AddStateCondition(MonsterState monsterState)
    {
        // These set or clear only the given bits; e.g. with Freeze set, AddStateCondition(Held)
        // gives Freeze|Held, and RemoveStateCondition(Freeze) then leaves Held.
        MonsterState |= monsterState;
    }

    public void RemoveStateCondition(MonsterState monsterState)
    {
        MonsterState &= ~monsterState;
    }

    /// <returns>Returns true if able to attack solely based on conditions</returns>
    public bool CanAttack
    {
        get
        {
            if (HasState(MonsterState.Freeze)) return false;

            if (!HasState(MonsterState.IsGround)) return false;

            if (HasState(MonsterState.Attack)) return false;

            if (HasState(MonsterState.Dead)) return false;

            if (HasState(MonsterState.Groggy)) return false;

            // Unlike the IsIn flag, this check uses the Kiting component's padding, or 0 when
            // there is none.
            var padding = _kiting == null ? 0 : _kiting.WorldBoundPadding;
            if (!WorldBound.IsIn(_livingEntity.transform.position, padding)) return false;

            if (Attack != null && !Attack.CanAttack()) return false;

            if (HasState(MonsterState.Held)) return false;

            return true;
        }
    }

    /// <returns>Returns true if able to move solely based on conditions</returns>
    public bool CanMove
    {
        get
        {
            if (HasState(MonsterState.Freeze)) return false;

            if (!HasState(MonsterState.IsGround)) return false;

            if (HasState(MonsterState.Attack)) return false;

            if (HasState(MonsterState.Dead)) return false;

            if (HasState(MonsterState.StopMoveDuringAttack)) return false;

            if (HasState(MonsterState.Groggy)) return false;

            if (HasState(MonsterState.Held)) return false;

            return true;
        }
    }

    public bool HasState(MonsterState monsterState)
    {
        // True only when every bit of the argument is set; e.g. HasState(Freeze | Held) is false
        // when only Freeze is set.
        return (MonsterState & monsterState) == monsterState;
    }

    public override bool Weaved()
    {
        return true;
    }
}
