using System;
using System.IO;
using CyvaVan.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class InfraTests
{
    private class Counter : MonoBehaviour, IPoolable
    {
        public int Spawned, Despawned;
        public void OnSpawned() => Spawned++;
        public void OnDespawned() => Despawned++;
    }

    [SingletonLifeTime(LifeTime.Application)]
    private class ApplicationSingleton : MonoSingleton<ApplicationSingleton>
    {
    }

    private class SceneSingleton : MonoSingleton<SceneSingleton>
    {
    }

    [Fact]
    public void MonoSingletonOutlivesTheSceneOnlyWithApplicationLifeTime()
    {
        // Compared by scene rather than by loading one, which would destroy other tests' objects.
        var active = SceneManager.GetActiveScene();
        Assert.Equal(active, SceneSingleton.Instance.gameObject.scene);
        Assert.NotEqual(active, ApplicationSingleton.Instance.gameObject.scene);
        Assert.True(ApplicationSingleton.IsExist);
    }

    private class Row : ISheetData
    {
        [PrimaryKey] public string Id;
        public float Ratio;
        public CyvaVan.Util.LazyResource<GameObject> Prefab;
    }

    [Fact]
    public void DatabaseFindsARowByItsKeyInTheDataFile()
    {
        var directory = Path.Combine(Path.GetTempPath(), "infra-sheets-" + Guid.NewGuid());
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, typeof(Row).FullName + ".json"),
            "[{\"Id\":\"Row_A\",\"Ratio\":2.5,\"Prefab\":\"Network/Meteor\"},{\"Id\":\"Row_B\"}]");
        Database.Load(directory);
        Directory.Delete(directory, true);

        Assert.Equal(2.5f, Database.Search<Row>("Row_A").Ratio);
        Assert.Equal("Network/Meteor", Database.Search<Row>("Row_A").Prefab.Path);
        Assert.False(Database.TrySearch<Row>("Row_C", out _));
        Assert.Equal(2, Database.GetAll<Row>().Count);
    }

    [Fact]
    public void PoolManagerReusesAReleasedInstance()
    {
        var prefab = new GameObject("Prefab").AddComponent<Counter>();
        var first = PoolManager.Get(prefab, new Vector3(1, 2, 0), Quaternion.identity);
        Assert.Equal(new Vector3(1, 2, 0), first.transform.position);
        PoolManager.Release(first);
        Assert.True(PoolManager.IsPooled(first));
        Assert.Equal(1, first.Despawned);

        var second = PoolManager.Get(prefab);
        Assert.Same(first, second);
        Assert.Equal(2, second.Spawned);
        Assert.False(PoolManager.IsPooled(second));
    }
}
