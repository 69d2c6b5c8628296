using CyvaVan.Data;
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

        var item = row.Spawn(new Vector2(2, 3), Quaternion.identity, spawnType: ItemSpawnType.Trait);

        Assert.NotSame(prefab, item.gameObject);
        Assert.Same(row, item.Data);
        Assert.Equal("Item_Bread", item.id);
        Assert.Equal(row.TraitChance, item.TraitChance);
        Assert.Equal(ItemSpawnType.Trait, item.SpawnType);
        Assert.Equal(new Vector3(2, 3, 0), item.transform.position);
        Object.Destroy(item.gameObject);
        Object.Destroy(prefab);
        EngineDriver.Frame();
    }
}
