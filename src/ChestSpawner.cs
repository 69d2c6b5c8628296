/*
 * On server start, spawns the chest prefab at a random available grid position, preceded by the
 * item spawn effect.
 */
using CyvaVan.Util;
using UnityEngine;

public class ChestSpawner : EventSpawner
{
    private readonly LazyResource<GameObject> _chest = "Network/Items/Enviourment/Chest";
    private readonly LazyAddressable<GameObject> _chestSpawnEffect = "ItemSpawnEffect";

    public override void OnStartServer()
    {
        SpawnEvent(_chest.Value, _chestSpawnEffect.Value);
    }
}
