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
    public void MonoSingletonOutlivesASceneOnlyWithApplicationLifeTime()
    {
        var application = ApplicationSingleton.Instance;
        Assert.NotNull(SceneSingleton.Instance);

        SceneManager.LoadScene("NewMenu");
        EngineDriver.Frame();

        Assert.False(SceneSingleton.IsExist);
        Assert.Same(application, ApplicationSingleton.Instance);
    }

    [Fact]
    public void DatabaseFindsARowByItsKeyInTheDataFile()
    {
        var directory = Path.Combine(Path.GetTempPath(), "infra-sheets-" + Guid.NewGuid());
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "Data.EventRatio.json"), "[{\"Day\":\"3\",\"Event\":{\"Event_Rabbit\":2.5}}]");
        try
        {
            Database.Load(directory);
            Assert.Equal(2.5f, Database.Search<Data.EventRatio>("3").Event["Event_Rabbit"]);
            Assert.False(Database.TrySearch<Data.EventRatio>("4", out _));
            Assert.Single(Database.GetAll<Data.EventRatio>());
        }
        finally
        {
            Database.Load(Database.DefaultDirectory);
            Directory.Delete(directory, true);
        }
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
