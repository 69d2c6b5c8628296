/*
 * Spawns one randomly picked weapon item at this object's position on the server, choosing only
 * items whose Id matches a DarkLegendWeaponStat entry. It then sets the spawned weapon's rank to
 * DarkLegend over RPC.
 */
using System.Linq;
using Data;
using Data.Items;
using Data.Weapons;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class DevilWeaponSpawner : NetworkBehaviour
{
    public override void OnStartClient()
    {
        // Clients without an active server return here, so the spawn happens once, on the host.
        if (!NetworkServer.active) return;
        var legendWeaponStats = Database.GetAll<DarkLegendWeaponStat>();
        Data.Items.Item target = Database.GetAll<Data.Items.Item>()
            .Where(x => x.Type.HasFlagNonAlloc(ItemType.Weapon))
            .Where(x => legendWeaponStats.Any(y => y.Id == x.Id))
            .RandomPick();
        // A null pick, for example when no item matches, spawns nothing.
        if(target == null)  return;
        if (target.Spawn(transform.position, Quaternion.identity).TryGetComponent(out NetworkWeapon weapon))
        {
            weapon.RpcSetRank(WeaponRank.DarkLegend);
            return;
        }
        Debug.LogError("Spawned weapon is not NetworkWeapon");
    }
}
