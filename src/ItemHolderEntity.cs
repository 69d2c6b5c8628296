using System;
using Mirror;
using UnityEngine;

/// <summary>
/// A pooled entity that only holds things for a spawner (a boss's mouth, a vine's grip): its
/// ItemHolder holds in the spawn data's hold point when it has one. IsConnected is true once it is
/// spawned on the network, so clients can be told about it.
/// </summary>
[RequireComponent(typeof(ItemHolderController))]
public class ItemHolderEntity : NetworkBehaviour
{
    private ItemHolderController _itemHolderController;

    public ItemHolderController ItemHolderController =>
        _itemHolderController ??= GetComponent<ItemHolderController>();

    public ItemHolder ItemHolder => ItemHolderController.ItemHolder;
    public bool IsConnected => netId != 0 && isActiveAndEnabled;

    /// <summary>Raised once, on the server, when what this holds gets away from it; then cleared.</summary>
    public event Action<ItemHolderEntity> OnEscapeEventOnce;

    private Transform _holdParentsOriginalParent;
    private Vector3 _holdParentsOriginalLocalPosition;

    private void Awake() => ItemHolder.OnServerUnHoldEvent += (_, _) =>
    {
        var onEscape = OnEscapeEventOnce;
        OnEscapeEventOnce = null;
        onEscape?.Invoke(this);
    };

    /// <summary>Moves the hold point under another object (e.g. a stake in the ground), keeping where it is.</summary>
    [ClientRpc]
    public void RpcChangeHoldParentsParent(NetworkIdentity parent)
    {
        if (!parent) return;
        var holdParent = ItemHolder.HoldParent;
        if (!_holdParentsOriginalParent)
        {
            _holdParentsOriginalParent = holdParent.parent;
            _holdParentsOriginalLocalPosition = holdParent.localPosition;
        }
        holdParent.SetParent(parent.transform, true);
    }

    /// <summary>Puts the hold point back under the parent it had before RpcChangeHoldParentsParent.</summary>
    [ClientRpc]
    public void RpcChangeParentToOriginal()
    {
        if (!_holdParentsOriginalParent) return;
        ItemHolder.HoldParent.SetParent(_holdParentsOriginalParent, false);
        ItemHolder.HoldParent.localPosition = _holdParentsOriginalLocalPosition;
        _holdParentsOriginalParent = null;
    }

    public void SetData(ItemHolderEntitySpawner.ItemHolderEntitySpawnData spawnData)
    {
        if (spawnData.HoldParent) ItemHolder.HoldParent = spawnData.HoldParent;
    }
}
