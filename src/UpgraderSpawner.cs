/*
 * Places the Upgrader event at (cos 25°, sin 25°) × 3.5, about (3.17, 1.48). The early return
 * limits this to an instance that is both server and client.
 */
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class UpgraderSpawner : EventSpawner
{
    private LazyResource<Upgrader> _upgrader = "Network/Upgrader";
    private readonly LazyAddressable<GameObject> _altarSpawnEffect = "ItemSpawnEffect";

    public override void OnStartClient()
    {
        if (isServer == false)
        {
            return;
        }

        float radius = 3.5f;
        float angle = 25;
        Vector2 position = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad) * radius,
            Mathf.Sin(angle * Mathf.Deg2Rad) * radius);
        SpawnEvent<Upgrader>(_upgrader.Value, null, position);
    }
}
