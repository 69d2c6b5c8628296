/*
 * Spawns a pooled network instance of the item's prefab, applies the item's data to it, then sets
 * a resolved trait chance and spawn type on its Item component.
 */
using CyvaVan.Data;
using CyvaVan.Util;

using Mirror;

using UnityEngine;

using Utils;

using Object = UnityEngine.Object;

/// <summary>
/// Item Data Manager를 위한 클래스
/// </summary>
public static class ItemDataExtension
{
    /// <summary>
    /// Uses no rotation, the item's own trait chance and the Drop spawn type.
    /// </summary>
    public static Item Spawn(this Data.Items.Item item, Vector2 position) => Spawn(item, position, Quaternion.identity);

    public static Item Spawn(this Data.Items.Item item, Vector2 position, Quaternion rotation, float traitChance = float.NaN, ItemSpawnType spawnType = ItemSpawnType.Drop)
    {
        var traitChanceOrigin = item.TraitChance;
        GameObject itemInstance = NetworkPoolManager.Get(item.Prefab.Value, position, rotation);

        DataManager.ApplyData(itemInstance, item);

        // NaN also enters this block, because comparisons with NaN are false.
        if (!(traitChance >= 100f))
        {
            if (float.IsNaN(traitChance))
            {
                traitChance = traitChanceOrigin;
            }
            else if (Mathf.Approximately(traitChanceOrigin, 0))
            {
                // A requested value of 50 becomes 0 here, but 100 or more would still apply.
                traitChance = 0;
            }
        }

        var itemObject = itemInstance.GetComponent<Item>();

        if (!itemObject)
        {
            throw new System.NullReferenceException("Trying to spawn item without item component");
        }

        itemObject.SpawnType = spawnType;

        itemObject.SetTraitChance(traitChance);
        return itemObject;
    }
}
