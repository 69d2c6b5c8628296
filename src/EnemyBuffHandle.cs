/*
 * Applies a buff entity's area effects to one target on the server, driven by the BuffHandle data
 * found for the entity's id. BuffTarget checks the AreaApplyBuffType flags and hands healing to
 * HealHandle, stat changes to StatHandle, and each flagged status effect to StatusHandle, which
 * the object may lack. OnDespawned clears stats and, where present, statuses, so a pooled instance
 * starts without leftovers.
 */
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using Data;

[RequireComponent(typeof(HealHandle))]
[RequireComponent(typeof(StatHandle))]

public class EnemyBuffHandle : LivingEntityComponent, IWithData<Data.BuffHandle>, IPoolable
{
    private Data.BuffHandle _data;
    private HealHandle _healHandle;
    private StatHandle _statHandle;
    private StatusHandle _statusHandle;

    protected override void Awake()
    {        
        _statHandle = GetComponent<StatHandle>();
        _healHandle = GetComponent<HealHandle>();
        _statusHandle = GetComponent<StatusHandle>();
        base.Awake();
    }

    public void OnSpawned()
    {
        
    }

    public void OnDespawned()
    {
        _statHandle.Clear();
        if(_statusHandle != null)
        {
            _statusHandle.Clear();
        }
    }

    public Data.BuffHandle Data
    {
        get { return _data ??= Database.Search<Data.BuffHandle>(CurrentEntity.Data.Id); }
        set { _data = value; }
    }

    public void BuffTarget(Entity target)
    {
        // Clients return at once; buffs are applied only where the server is active.
        if (NetworkServer.active == false)
        {
            return;
        }

        if(Data.AreaApplyBuffType.HasFlagNonAlloc(BuffType.Heal))
        {
            _healHandle.Heal(Data, target, CurrentEntity);
        }

        if (Data.AreaApplyBuffType.HasFlagNonAlloc(BuffType.Stat))
        {
            // The target is cast with as, so a target that isn't a LivingEntity reaches AddStat as
            // null.
            _statHandle.AddStat(Data, target as LivingEntity);

        }
        if (_statusHandle != null && Data.AreaApplyBuffType.HasFlagNonAlloc(BuffType.Status))
        {
            // Walks every StatusEffect value except None and All and adds a status for each one
            // set in AreaApplyStatusEffect; all share AreaApplyTime as duration, and an effect
            // with no entry in AreaApplyStatusAmount gets amount 0.
            foreach (StatusEffect status in System.Enum.GetValues(typeof(StatusEffect)))
            {
                if (status == StatusEffect.None || status == StatusEffect.All)
                {
                    continue;
                }

                if(Data.AreaApplyStatusEffect.HasFlagNonAlloc(status))
                {
                    _statusHandle.AddStatus(new StatusHandle.StatusEffectParameters
                    {
                        StatusEffect = status,
                        Duration = Data.AreaApplyTime,
                        TargetEntity = target as LivingEntity,
                        StatusAmount = Data.AreaApplyStatusAmount.ContainsKey(status) ? Data.AreaApplyStatusAmount[status] : 0,
                        Attacker = CurrentEntity,
                    });
                }
            }
        }
    }
}
