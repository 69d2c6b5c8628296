/*
 * Lets a monster pick up, drop, throw and smash items through the ItemHolder on the same object.
 * Each call checks holder state first: pickup and use need IsCanPickUp, drop and use need a held
 * item, and throw needs a non-null HoldingItem. Hold, server unhold and removal events are
 * forwarded to commands that have no body.
 */
using Mirror;
using UnityEngine;

[RequireComponent(typeof(ItemHolder))]
public class MonsterItemHolder : NetworkBehaviour
{
    [SerializeField] private float pickupRange = 2f;

    private ItemHolder _itemHolder;
    public ItemHolder ItemHolder => _itemHolder;

    private void Awake()
    {
        _itemHolder = GetComponent<ItemHolder>();

        // The lambdas are not stored, so these handlers stay attached for the ItemHolder's
        // lifetime.
        _itemHolder.OnHoldEvent += (_, _) => { OnHold(); };
        _itemHolder.OnServerUnHoldEvent += (_, _) => { OnUnHold(); };
        _itemHolder.OnRemoveBeingHoldEvent += (_, _) => { OnRemoveBeingHold(); };
    }
    
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.yellow;
        // Shows pickupRange as a yellow wire sphere in the Scene view.
        Gizmos.DrawWireSphere(transform.position, pickupRange);
    }

    /// <summary>
    /// With requiresAuthority false, a client without authority over this object can still invoke
    /// the command on the server.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void OnHold()
    {
    }

    [Command(requiresAuthority = false)]
    private void OnUnHold()
    {
    }

    [Command(requiresAuthority = false)]
    private void OnRemoveBeingHold()
    {
    }

    private void OnThrowChargeStop()
    {
        _itemHolder.IsCanPickUp = true;
    }

    /// <summary>
    /// 자연스럽게 집기
    /// </summary>
    /// <param name="item">집을 아이템</param>
    public void PickUpItem(Item item)
    {
        if (!_itemHolder.IsCanPickUp)
        {
            return;
        }

        item.PickUp(_itemHolder);
    }

    public void Drop()
    {
        if (!_itemHolder.IsHoldingItem)
        {
            return;
        }

        _itemHolder.HoldingItem.Drop();
    }

    public void Throw(Vector3 pos)
    {
        if (_itemHolder.HoldingItem == null)
        {
            return;
        }
        
        _itemHolder.HoldingItem.ThrowTo(pos);
    }

    /// <summary>
    /// Requires a held item; callers must check before asking for the throw time.
    /// </summary>
    public float GetThrowTime(Vector2 pos, float throwSpeed)
    {
        return _itemHolder.HoldingItem.GetThrowTime(pos, throwSpeed);
    }
    
    public void Use()
    {
        // Use is blocked while IsCanPickUp is false, the same flag that gates pickup.
        if (!_itemHolder.IsCanPickUp)
        {
            return;
        }

        if (!_itemHolder.IsHoldingItem)
        {
            return;
        }

        _itemHolder.HoldingItem.Smash();
    }
}
