/*
 * When the bottle breaks, the server spawns a pooled network lightning field where the bottle was
 * and initializes it with a stored entity and HoldingTime, five seconds by default.
 */
using Data.Items;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class LightningInABottleItem : BreakHandle, IWithData<Explosive>
{
    private LivingEntity _entity;
    [SerializeField] private float HoldingTime = 5f;
    private readonly LazyResource<GameObject> _lightningField = new("Network/LightningField");

    public Explosive Data { get; set; }

    public override void OnBreak(AttackEvent attackEvent)
    {
        // The position is read before the base break runs, so the field appears where the bottle
        // was at the moment of breaking.
        var pos = Item.transform.position;
        base.OnBreak(attackEvent);

        // Throw damage keeps the entity stored earlier; other attacks store the attacker, or null
        // when it isn't a LivingEntity.
        if (!attackEvent.damageType.HasFlagNonAlloc(DamageType.ItemThrow))
        {
            _entity = attackEvent.attacker as LivingEntity;
        }

        if (NetworkServer.active)
        {
            NetworkPoolManager.Get(_lightningField.Value, pos, Quaternion.identity)
                .GetComponent<LightningField>().Initialize(_entity, HoldingTime);
        }
    }
}
