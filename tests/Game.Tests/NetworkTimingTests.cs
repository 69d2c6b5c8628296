using LastingEffects;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>What the server sends to the host's own client is handled later in the frame, in its network update.</summary>
public class NetworkTimingTests
{
    private static NetworkManager StartHost(string onlineScene = "")
    {
        var network = new GameObject("Network").AddComponent<NetworkManager>();
        (network.autoCreatePlayer, network.onlineScene) = (false, onlineScene);
        network.StartHost();
        EngineDriver.Frame(); // the online scene loads
        return network;
    }

    // The scene's network managers, spawned with the server.
    private static GameObject Managers(params System.Type[] managers)
    {
        var go = new GameObject("Managers", managers);
        NetworkServer.Spawn(go);
        return go;
    }

    private static void StopHost(NetworkManager network, params Object[] objects)
    {
        network.StopHost();
        foreach (var o in objects) Object.Destroy(o);
        Object.Destroy(network.gameObject);
        EngineDriver.Frame();
    }

    private static LivingEntity SpawnMonster(string id)
    {
        var go = new GameObject(id);
        go.SetActive(false);
        var monster = go.AddComponent<LivingEntity>();
        monster.AdditiveCollider2Ds = new Collider2D[0];
        monster.SetId(id);
        typeof(LivingEntity).GetField("spriteTransform", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(monster, go.transform);
        go.SetActive(true);
        NetworkServer.Spawn(go);
        return monster;
    }

    [Fact]
    public void ABurnOnAMonsterDealsEightEachSecondUntilItEndsAndASecondBurnAddsEightMore()
    {
        var network = StartHost();
        var managers = Managers(typeof(LivingEntityManager), typeof(LastingEffectManager), typeof(EffectManager));
        var monster = SpawnMonster("Entity_SnakeBoss_198"); // a boss monster, whose row's health outlasts the burns
        EngineDriver.Run(2); // the host's client starts it late in the first frame; its stats take effect in the next
        var health = monster.Health;

        // The manager's server Add comes first; its RPC reaches the host's client at the end of the frame.
        LastingEffectManager.Instance.AddBurnLastingEffect(monster, null, 2.5f, 0f);
        EngineDriver.Frame();
        Assert.Equal(health - 0.01f - 8f, monster.Health, 3); // the stack's mark, then the burn's first tick
        LastingEffectManager.Instance.AddBurnLastingEffect(monster, null, 2.5f, 0f); // a second stack's mark; the burn lasts 2.5 from now
        EngineDriver.Run(155);

        Assert.Equal(health - 2 * 0.01f - 8f - 2 * (2 * 8f), monster.Health, 3); // a tick each second, 8 a stack
        Assert.Empty(monster.LastingEffectHolder.Effects);
        StopHost(network, managers, monster.gameObject);
    }

    [Fact]
    public void AnItemRollsItsTraitWithTheChanceItsRowGives()
    {
        typeof(Traits.TraitManager).GetMethod("Initialize", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            .Invoke(null, null); // the game's boot registers the trait types of the rows
        var network = StartHost("GameMerge"); // traits roll in the game scene only
        var traitPrefab = new GameObject("TraitInitializer");
        traitPrefab.SetActive(false);
        var managers = Managers(typeof(Traits.TraitManager));
        typeof(Traits.TraitManager).GetField("traitPrefab", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .SetValue(managers.GetComponent<Traits.TraitManager>(), traitPrefab.AddComponent<Traits.TraitInitializer>());
        Item Spawn(string id)
        {
            var row = CyvaVan.Data.Database.Search<Data.Items.Item>(id);
            var prefab = Resources.Load<GameObject>(row.Prefab.Path);
            prefab.SetActive(false);
            prefab.AddComponent<Traits.TraitSelector>(); // with the Item it requires
            var item = row.Spawn(Vector2.zero);
            Object.Destroy(prefab);
            return item;
        }

        // The spawner sets the chance after the spawn; the host's client starts the item later in the frame.
        var always = Spawn("Item_MP5K"); // its row's TraitChance 100
        var never = Spawn("Item_Rock"); // and 0
        EngineDriver.Frame();

        Assert.True(always.IsHaveTrait);
        Assert.False(never.IsHaveTrait);
        StopHost(network, managers, traitPrefab, always.gameObject, never.gameObject);
    }
}
