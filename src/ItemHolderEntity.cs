using Mirror;
using UnityEngine;

/// <summary>
/// A pooled entity that only holds things for a spawner (a boss's mouth, a vine's grip): its
/// ItemHolder's hand sits on the spawn data's hold point. IsConnected is true once it is spawned
/// on the network, so clients can be told about it.
/// </summary>
[RequireComponent(typeof(ItemHolderController))]
public class ItemHolderEntity : NetworkBehaviour
{
    private ItemHolderController _itemHolderController;
    private Transform _holdPoint;

    public ItemHolderController ItemHolderController =>
        _itemHolderController ??= GetComponent<ItemHolderController>();

    public ItemHolder ItemHolder => ItemHolderController.ItemHolder;
    public bool IsConnected => netId != 0 && isActiveAndEnabled;

    public void SetData(ItemHolderEntitySpawner.ItemHolderEntitySpawnData spawnData) => _holdPoint = spawnData.HoldParent;

    private void LateUpdate()
    {
        if (_holdPoint) ItemHolder.HoldParent.position = _holdPoint.position;
    }
}
