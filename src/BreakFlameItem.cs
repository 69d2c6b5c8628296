/*
 * On break, spawns a pooled flame-floor attack at the item's position, with radius and damage from
 * the Explosive data. It is credited to the current holder, else the previous holder, else the
 * recorded attacker.
 */
using Data.Items;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class BreakFlameItem : BreakHandle, IWithData<Explosive>
{
    public Explosive  Data { get; set; }

    private Entity _entity;
    
    [SerializeField] private FlameFloorAttack _flameFloorAttack;

    public override void OnBreak(AttackEvent attackEvent)
    {
        base.OnBreak(attackEvent);
        if (!attackEvent.damageType.HasFlagNonAlloc(DamageType.ItemThrow))
        {
            // A break caused by an item throw leaves _entity at whatever it held before.
            _entity = attackEvent.attacker;
        }
        
        SpawnFlameFloorAttack();
    }

    private void SpawnFlameFloorAttack()
    {
        FlameFloorAttack flameFloorAttack = PoolManager.Get(_flameFloorAttack, transform.position, Quaternion.identity);
        // Precedence: holder, then previous holder, then _entity.
        Entity attacker = Item.PrevHolder == null ? _entity : Item.PrevHolder.CurrentEntity;
        if (Item.Holder != null)
        {
            attacker = Item.Holder.CurrentEntity;
        }
        
        flameFloorAttack.Init(attacker as LivingEntity, Data.Radius, Data.Damage, 10f, 5f);
        // Scale is the diameter, so radius 1.5 gives scale 3.
        flameFloorAttack.transform.localScale = Vector3.one * Data.Radius * 2;
    }
}
