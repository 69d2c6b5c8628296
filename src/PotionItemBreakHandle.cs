/*
 * Applies a potion's area effect when the item breaks. Every instance spawns the area visual
 * scaled to the radius, then the server applies heal, stat and status effects in range according
 * to the flags in AreaApplyBuffType, and the base break runs last. Buff data is looked up by item
 * id on first use and cached, and the last entity to pick the item up is remembered as the status
 * source.
 */
using Data;
using Helpers;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class PotionItemBreakHandle : BreakHandle, IWithData<Data.BuffHandle>
{
    private StatHandle _statHandle;
    private HealHandle _healHandle;
    private StatusHandle _statusHandle;
    private Data.BuffHandle _data;
    private LivingEntity _recentHolder;

    public Data.BuffHandle Data
    {
        // A null search result is not cached, so the lookup repeats on the next access.
        get => _data ??= Database.Search<Data.BuffHandle>(Item.id);
        set => _data = value;
    }
    
    protected override void Awake()
    {
        _statHandle = GetComponent<StatHandle>();
        _healHandle = GetComponent<HealHandle>();
        _statusHandle = GetComponent<StatusHandle>();
        base.Awake();
    }


    protected override void OnPickup(object sender, ItemEventArgs e)
    {
        base.OnPickup(sender, e);
        _recentHolder = e.ItemHolder.CurrentEntity;
    }

    public override void OnBreak(AttackEvent attackEvent)
    {
        PotionEffectPrefab(Item.itemSpriteTransform.position);
        if (NetworkServer.active)
        {
            LivingEntity attacker = attackEvent.attacker as LivingEntity;
            
            // Falls back to the previous holder's entity when the attack has no living attacker.
            if (!attacker)
                attacker = Item?.PrevHolder?.CurrentEntity;
            if (Data.AreaApplyBuffType.HasFlagNonAlloc(BuffType.Heal))
            {
                _healHandle.Heal(Data, Item.itemSpriteTransform, attacker);
            }

            if (Data.AreaApplyBuffType.HasFlagNonAlloc(BuffType.Stat))
            {
                _statHandle.AddPotionStatInRange(Data, Item.itemSpriteTransform);
            }

            if (Data.AreaApplyBuffType.HasFlagNonAlloc(BuffType.Status))
            {
                // A positive AreaApplyTime is passed as is; otherwise its absolute value goes in
                // as an integer, so -3 gives 3.
                if(Data.AreaApplyTime > 0)
                    _statusHandle.AddPotionStatusInRange(Data, Item.itemSpriteTransform, _recentHolder == null ? attackEvent.attacker as LivingEntity : _recentHolder);
                else
                {
                    _statusHandle.AddPotionStatusInRange(Data, Item.itemSpriteTransform, _recentHolder == null ? attackEvent.attacker as LivingEntity : _recentHolder, (int)Mathf.Abs(Data.AreaApplyTime));
                }
            }
        }

        base.OnBreak(attackEvent);
    }

    private void PotionEffectPrefab(Vector3 position)
    {
        if(Data == null)
            return;
        var effect = EffectManager.Instance.CreateEffect(Data.AreaEffectPrefab.Value, position , Quaternion.identity, Data.AreaEffectColor);
        // A radius of 3 gives a scale of (3, 3, 3).
        effect.SetScale(Vector3.one * Data.AreaApplyRadius, false);
    }
    
    

    private void OnDrawGizmosSelected()
    {
        // Any exception, such as one from null Data, is swallowed, so the gizmo is just skipped.
        try
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(Item.itemSpriteTransform.position, Data.AreaApplyRadius);
        }
        catch { }
    }
}
