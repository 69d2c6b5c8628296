/*
 * Lets the inherited item drop run only when Database has a spawner record with spawnerId and the
 * current BaseItemSpawner holds an enabled entry with that same id.
 */
using System.Linq;
using CyvaVan.Data;
using ZLinq;
using UnityEngine;

public class CheckSpawnerSpawnEvent : SpawnItemEvent
{
    [Header("Spawner Check Settings")]
    [SerializeField] private string spawnerId = "Spawner_Coin";
    
    public override bool CanExecute()
    {
        if (!Database.TrySearch<Data.Spawner>(spawnerId, out var spawner))
            return false;

        if (!BaseItemSpawner.IsExist)
            return false;

        var items = BaseItemSpawner.Instance.SpawnDataArray;
        return items.AsValueEnumerable().Any(x => x.Id == spawnerId && x.IsEnabled);
    }

    public override void DrawGizmos(Vector3 position)
    {
        base.DrawGizmos(position);
    }
}
