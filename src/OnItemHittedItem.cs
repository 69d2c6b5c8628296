/*
 * When the thrown item hits an entity, the server deals 1 damage to the item's own LivingEntity
 * and credits the previous holder's entity; clients ignore the hit.
 */
using Mirror;
using UnityEngine;

public class OnItemHittedItem : ItemEventBehaviour
{
    private LivingEntity _itemLivingEntity;
    protected override void Awake()
    {
        _itemLivingEntity = GetComponent<LivingEntity>();
        base.Awake();
        Item.OnThrowHit += OnThrowHit;
    }
    
    private void OnThrowHit(object sender, ThrowItemHitEntityEventArgs e)
    {
        if (!NetworkServer.active)
            return;
        _itemLivingEntity.TakeDamage(new AttackEvent{ damage = 1, attacker = Item.PrevHolder?.CurrentEntity, damageType = DamageType.None});
    }
}
