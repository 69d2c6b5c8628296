/*
 * Spawns objects from database rows and checks what each takes from its row. An item becomes a new
 * object carrying its row, id, trait chance, spawn type and position. A monster spawned on a
 * running host gets its row's maximum health as both its stat and its health.
 */
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using Xunit;

public class DataTests
{
    [Fact]
    public void AnItemSpawnedFromItsRowCarriesTheRow()
    {
        var row = Database.Search<Data.Items.Item>("Item_Bread");
        var prefab = Resources.Load<GameObject>(row.Prefab.Path);
        prefab.AddComponent<Item>();

        // Spawn returns a copy at (2, 3) with z 0, not the prefab itself.
        var item = row.Spawn(new Vector2(2, 3), Quaternion.identity, spawnType: ItemSpawnType.Trait);

        Assert.NotSame(prefab, item.gameObject);
        Assert.Same(row, item.Data);
        Assert.Equal("Item_Bread", item.id);
        Assert.Equal(row.TraitChance, item.TraitChance);
        Assert.Equal(ItemSpawnType.Trait, item.SpawnType);
        Assert.Equal(new Vector3(2, 3, 0), item.transform.position);
        Object.Destroy(item.gameObject);
        Object.Destroy(prefab);
        // One frame lets the destroys take effect before the next test.
        EngineDriver.Frame();
    }

    [Fact]
    public void AMonsterSpawnedFromItsRowTakesItsStats()
    {
        var host = new GameObject("host").AddComponent<NetworkManager>();
        host.StartHost();
        var row = Database.Search<Data.Entity>("Entity_MeleeMonster_03");
        var prefab = Resources.Load<GameObject>(row.Prefab.Path);
        prefab.AddComponent<LivingEntity>().SetId(row.Id); // a prefab carries its own id

        var monster = (LivingEntity)row.Spawn(new Vector2(1, 1));
        EngineDriver.Frame(); // the host's client starts it

        // The stats come from the Data.LivingEntity row of the same id; the monster starts at full
        // health, so Health equals MaxHealth.
        var stats = Database.Search<Data.LivingEntity>(row.Id).Stats;
        Assert.Equal(stats[StatType.MaxHealth], monster.Stat.MaxHealth.Value);
        Assert.Equal(stats[StatType.MaxHealth], monster.Health);
        Assert.Same(Database.Search<Data.LivingEntity>(row.Id), monster.Data);
        host.StopHost();
        Object.Destroy(monster.gameObject);
        Object.Destroy(prefab);
        Object.Destroy(host.gameObject);
        EngineDriver.Frame();
    }
}
