/*
 * On server start, spawns the obelisk prefab at a random available grid position, preceded by the
 * item spawn effect.
 */
using CyvaVan.Util;
using UnityEngine;

public class ObeliskSpawner : EventSpawner
{
    private readonly LazyResource<GameObject> _obelisk = "Network/Items/Enviourment/Obelisk";
    private readonly LazyAddressable<GameObject> _obeliskSpawnEffect = "ItemSpawnEffect";

    public override void OnStartServer()
    {
        SpawnEvent(_obelisk.Value, _obeliskSpawnEffect.Value);
    }
}
