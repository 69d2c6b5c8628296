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

    public void SetData(ItemHolderEntitySpawner.ItemHolderEntitySpawnData spawnData)
    {
        if (spawnData.HoldParent) ItemHolder.HoldParent = spawnData.HoldParent;
    }
}
