/*
 * Interaction target that opens once when the interacting holder carries the key item, consuming
 * that item; any other attempt calls FailOpening. IsOpen stays set until the pooled object is
 * spawned again.
 */
using Mirror;
using UnityEngine;

public class OpenableItemEvent : InteractionItemEvent, IPoolable
{
    protected bool IsOpen;

    [SerializeField] private bool _isInteractable = true;

    protected override void OnInteract(ItemHolder itemHolder)
    {
        if (IsOpen)                     return;
        if (!_isInteractable)           return;
        
        Debug.Log("OnInteract");

        // Covers both a null holder and an empty hand.
        if (!itemHolder?.HoldingItem)
        {
            FailOpening();
            return;
        }

        if (itemHolder?.HoldingItem.id == "Item_Key")
        {
            Open(itemHolder);
            return;
        }

        FailOpening();
    }

    protected virtual void FailOpening()
    {
    }

    protected virtual void Open(ItemHolder itemHolder)
    {
        itemHolder.HoldingItem.Remove();
        IsOpen = true;
    }

    /// <summary>
    /// Opens without a key and without removing any item.
    /// </summary>
    public virtual void OpenImmediately()
    {
        IsOpen = true;
    }

    public virtual void OnSpawned()
    {
        IsOpen = false;
    }

    public virtual void OnDespawned()
    {
    }
}
