/*
 * Knocks back the item holder's player movement with an attacker-less, zero-damage attack event
 * whose knockback time is fixed at 0.2.
 */
using UnityEngine;

public class KnockbackItemHolder : ItemEventBehaviour
{
    private PlayerMove _playerMove;
    
    protected override void OnPickup(object sender, ItemEventArgs e)
    {
        base.OnPickup(sender, e);
        
        // Only a pickup by the item's current holder caches that holder's PlayerMove.
        if(e.ItemHolder != Item.Holder)
            return;
        
        _playerMove = Item.Holder.GetComponent<PlayerMove>();
    }

    public void Knockback(Vector2 direction, float strength)
    {
        AttackEvent attackEvent = new AttackEvent()
        {
            attacker = null,
            direction = direction,
            strength = strength,
            knockBackTime = 0.2f,
            damage = 0
        };

        // Before a pickup has cached a PlayerMove, or when the holder has none, knockback does
        // nothing.
        if (_playerMove == null)
        {
            return;
        }
        
        _playerMove.KnockBack(attackEvent);
    }
}
