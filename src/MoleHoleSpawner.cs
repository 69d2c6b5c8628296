/*
 * When the server starts, spawns the mole-hole item at this position, choosing the full or demo
 * item by SteamManager.IsHaveMainApp, and registers its StageDoorItemEvent with the WaveManager as
 * a door.
 */
using _02.Scripts.Entity.Item;
using Data.Items;
using CyvaVan.Data;
using Mirror;
using Steam;
using UnityEngine;

public class MoleHoleSpawner : NetworkBehaviour
{
    public override void OnStartServer()
    {
        var item = Database.Search<Data.Items.Item>(SteamManager.IsHaveMainApp ? "Item_MoleHole" : "Item_DemoMoleHoleDoor").Spawn(transform.position, Quaternion.identity);
        NetworkSingleton<WaveManager>.Instance.AddDoor(item.GetComponent<StageDoorItemEvent>());
    }

}
