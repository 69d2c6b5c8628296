using System.Collections.Generic;
using CyvaVan.Data;
using Tutorials;
using UnityEngine;

/// <summary>
/// The chest a reward drops in: the chest item is spawned at a point (thrown on to another if
/// given) and handed the rewards and experience it gives when opened.
/// </summary>
public class RewardBox : MonoBehaviour
{
    [SerializeField] private string chestItemId = "Item_BossRewardBox";

    public void SpawnRewardChest(Vector2 point, IEnumerable<RewordItem> rewordItems, ExpDropData expDropData) =>
        SpawnRewardChest(point, point, rewordItems, expDropData);

    public void SpawnRewardChest(Vector2 point, Vector2 pointTo, IEnumerable<RewordItem> rewordItems, ExpDropData expDropData)
    {
        var chest = Database.Search<Data.Items.Item>(chestItemId).Spawn(point, Quaternion.identity);
        if (pointTo != point) chest.ThrowToPoint(pointTo, 1f, 8f);
        chest.GetComponent<RewardChestItemEvent>().SetRewordItems(rewordItems, expDropData);
    }
}
