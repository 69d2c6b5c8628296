/*
 * Runs the game's infrastructure inside a live engine: singleton lifetimes, the JSON-backed
 * Database, the plain and networked pools, player registration and ids, language tables, the
 * physics skin rig, world-bound positions and heal exp. Tests that need data write JSON tables to
 * fresh temporary folders and call Database.Load on them. Frames advance only through
 * EngineDriver.Frame and Run, so each assertion comes after the frame in which the engine delivers
 * what it checks. Host, handler and data changes are undone in finally blocks, since the managers
 * and events they touch are static and shared with other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CyvaVan.Data;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class InfraTests
{
    /// <summary>
    /// Counts how often the pool calls each IPoolable hook, so the pool test can tell a fresh
    /// instance from a reused one.
    /// </summary>
    private class Counter : MonoBehaviour, IPoolable
    {
        public int Spawned, Despawned;
        public void OnSpawned() => Spawned++;
        public void OnDespawned() => Despawned++;
    }

    /// <summary>
    /// The attribute is the only difference from SceneSingleton, and the singleton test depends on
    /// it alone to place this instance outside the active scene.
    /// </summary>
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

    /// <summary>
    /// Stands for one data table: its file is named by the type's full name plus .json, and Id,
    /// marked PrimaryKey, is the key Search and TrySearch match.
    /// </summary>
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
        // Row_B has only its Id, so the count of 2 shows that a row with missing fields still
        // loads; Prefab is a plain path string read back through LazyResource.Path.
        File.WriteAllText(Path.Combine(directory, typeof(Row).FullName + ".json"),
            "[{\"Id\":\"Row_A\",\"Ratio\":2.5,\"Prefab\":\"Network/Meteor\"},{\"Id\":\"Row_B\"}]");
        Database.Load(directory);
        // The folder is gone before any assertion, so they pass only if Load read every row into
        // memory.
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
        // The first Get creates the instance and calls OnSpawned, so Spawned is 1 here.
        var first = PoolManager.Get(prefab, new Vector3(1, 2, 0), Quaternion.identity);
        Assert.Equal(new Vector3(1, 2, 0), first.transform.position);
        PoolManager.Release(first);
        Assert.True(PoolManager.IsPooled(first));
        Assert.Equal(1, first.Despawned);

        var second = PoolManager.Get(prefab);
        Assert.Same(first, second);
        // Spawned is 2 because OnSpawned ran on creation and again when the pooled instance was
        // handed back, so the hook runs on reuse as well.
        Assert.Equal(2, second.Spawned);
        Assert.False(PoolManager.IsPooled(second));
    }

    // The player prefab's serialized fields, as the prefab sets them.
    private static void SetField(object target, string name, object value)
    {
        // GetField with these flags does not return private fields declared by a base class, so
        // the loop climbs BaseType until some class declares the name; if none does, type becomes
        // null and the lookup throws NullReferenceException.
        var type = target.GetType();
        while (type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) == null) type = type.BaseType;
        type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
    }

    /// <summary>
    /// Builds a minimal player: a Foot child with PlayerFoot, a controller, and a Player with id
    /// Entity_Player whose private fields are filled with empty or single-object values by
    /// reflection.
    /// </summary>
    private static GameObject PlayerPrefab()
    {
        var prefab = new GameObject("Player");
        new GameObject("Foot").AddComponent<PlayerFoot>().transform.SetParent(prefab.transform);
        var controller = prefab.AddComponent<PlayerObjectController>();
        var player = prefab.AddComponent<Player>();
        player.SetId("Entity_Player");
        player.AdditiveCollider2Ds = new Collider2D[0];
        SetField(player, "spriteTransform", prefab.transform);
        // The id test replaces this two-color array with a three-color one for its extra players.
        SetField(controller, "playerColors", new[] { Color.white, Color.red });
        SetField(controller, "playerMinimapIconPath", new string[0]);
        SetField(controller, "playerNameText", prefab.AddComponent<TMPro.TextMeshProUGUI>());
        SetField(controller, "playerLevelSprite", prefab.AddComponent<UnityEngine.UI.Image>());
        // PlayerSpriteRenderers is a private nested type, so its empty List is built with
        // MakeGenericType and Activator instead of a typed new.
        var renderers = typeof(PlayerObjectController).GetNestedType("PlayerSpriteRenderers", BindingFlags.NonPublic);
        SetField(controller, "_playerSpriteRenderers", Activator.CreateInstance(typeof(List<>).MakeGenericType(renderers)));
        return prefab;
    }

    /// <summary>
    /// Each call loads one table, named like a type's full name, from its own temporary folder,
    /// which is deleted once Load returns.
    /// </summary>
    private static void LoadRows(string table, string rows)
    {
        var directory = Path.Combine(Path.GetTempPath(), "infra-rows-" + Guid.NewGuid());
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, table + ".json"), rows);
        Database.Load(directory);
        Directory.Delete(directory, true);
    }

    [Fact]
    public void ASpawnedPlayerJoinsPlayerManagerAndLeavesWhenDestroyed()
    {
        // The same row goes into both Data.Entity and Data.LivingEntity so that the Player's id
        // Entity_Player is found in each table; Stats is left empty.
        const string row = "[{\"Id\":\"Entity_Player\",\"EntityType\":\"Player\",\"TeamType\":\"Player\",\"Stats\":{}}]";
        LoadRows("Data.Entity", row);
        LoadRows("Data.LivingEntity", row);
        var added = new List<PlayerObjectController>();
        var removed = new List<int>();
        // The handlers are kept in variables so that finally can unsubscribe the same delegate
        // instances.
        Action<PlayerObjectController> onAdded = added.Add;
        Action<int, int> onRemoved = (playerId, _) => removed.Add(playerId);
        PlayerManager.OnPlayerAdded += onAdded;
        PlayerManager.OnPlayerRemoved += onRemoved;
        var prefab = PlayerPrefab();
        var network = new GameObject("Network").AddComponent<CustomNetworkManager>();
        network.playerPrefab = prefab;
        EngineDriver.Run(2); // Steam starts
        try
        {
            network.StartHost(); // the server adds the host's player and gives it id 0 and the Steam name
            EngineDriver.Frame(); // the host's client starts it
            var player = NetworkClient.localPlayer.GetComponent<PlayerObjectController>();
            // The array compare checks that OnPlayerAdded fired exactly once, with the host's
            // player.
            Assert.Equal(new[] { player }, added);
            Assert.Equal(Steamworks.SteamClient.Name, player.Username);
            Assert.True(PlayerManager.IsAllLoaded);
            Assert.Same(player, PlayerManager.GetPlayer(0));
            Assert.Same(player, PlayerManager.Local);
            Assert.Same(player.Player, PlayerManager.Daddy);

            // The host's player is destroyed with its connection. Stopped inside a frame as the game's quit button does:
            // the player goes at that frame's end, the menu loads in the next.
            UniTask.Void(async () => { await UniTask.Yield(); network.StopHost(); });
            EngineDriver.Frame();
            EngineDriver.Frame();
            Assert.Empty(PlayerManager.Players);
            // Holds the first argument of OnPlayerRemoved, the player id 0; the handler ignores
            // the second.
            Assert.Equal(new[] { 0 }, removed);
            // A destroyed UnityEngine object converts to false, so this passes once Local is null
            // or destroyed.
            Assert.False(PlayerManager.Local);
        }
        finally
        {
            PlayerManager.OnPlayerAdded -= onAdded;
            PlayerManager.OnPlayerRemoved -= onRemoved;
            TearDown(network, prefab);
        }
    }

    /// <summary>
    /// The frame lets both Destroy calls take effect; Data.LivingEntity is then overwritten with an
    /// empty table before the default directory is loaded again.
    /// </summary>
    private static void TearDown(NetworkManager network, GameObject prefab)
    {
        UnityEngine.Object.Destroy(network.gameObject);
        UnityEngine.Object.Destroy(prefab);
        EngineDriver.Frame();
        LoadRows("Data.LivingEntity", "[]");
        Database.Load(Database.DefaultDirectory);
    }

    [Fact]
    public void AConnectionKeepsItsPlayerIdAndANewClientTakesTheSmallestIdNoPlayerHolds()
    {
        const string row = "[{\"Id\":\"Entity_Player\",\"EntityType\":\"Player\",\"TeamType\":\"Player\",\"Stats\":{}}]";
        LoadRows("Data.Entity", row);
        LoadRows("Data.LivingEntity", row);
        var prefab = PlayerPrefab();
        SetField(prefab.GetComponent<PlayerObjectController>(), "playerColors", new[] { Color.white, Color.red, Color.blue });
        var network = new GameObject("Network").AddComponent<CustomNetworkManager>();
        network.playerPrefab = prefab;
        EngineDriver.Run(2); // Steam starts
        PlayerObjectController Join(int id)
        {
            // Registers a fake connection under the given id, with an address made from a fixed
            // base plus the id so each one differs, then calls OnServerAddPlayer directly as the
            // server would.
            var connection = NetworkServer.connections[id] = new NetworkConnectionToClient(id, (76561190000000000 + (ulong)id).ToString());
            network.OnServerAddPlayer(connection);
            EngineDriver.Frame(); // the host's client sees the player joined
            return connection.identity.GetComponent<PlayerObjectController>();
        }
        try
        {
            network.StartHost();
            EngineDriver.Frame(); // the host's client takes its player, id 0
            var first = Join(1);
            NetworkServer.Destroy(first.gameObject); // as a scene change does
            EngineDriver.Frame();
            // After its player is destroyed, connection 1 joins again and still gets player id 1,
            // equal to its connection id.
            first = Join(1);
            Assert.Equal((1, 1), (first.PlayerId, first.ConnectionId));

            // The connection is gone but its player stays, so id 1 remains held and connection 2
            // gets id 2; once that kept player is destroyed, connection 3 takes the freed 1, the
            // smallest id no player holds.
            network.OnServerDisconnect(NetworkServer.connections[1]); // its player is kept active
            NetworkServer.connections.Remove(1);
            Assert.Equal(2, Join(2).PlayerId);
            NetworkServer.Destroy(first.gameObject);
            EngineDriver.Run(2);
            Assert.Equal(1, Join(3).PlayerId);
            // Players is expected in id order 0, 1, 2, though the player with id 1 joined last.
            Assert.Equal(new[] { 0, 1, 2 }, PlayerManager.Players.ConvertAll(x => x.PlayerId));
        }
        finally
        {
            network.StopHost();
            TearDown(network, prefab);
        }
    }

    [Fact]
    public void LanguageTextShowsTheKeysTextInTheChosenLanguage()
    {
        // The text tables as the game ships them, Languages/<code>.json under the data path; any
        // shipped table is put back afterwards.
        var folder = Path.Combine(Application.dataPath, "Languages");
        Directory.CreateDirectory(folder);
        // Table names use underscores like the LanguageCode names, while SetLanguage is called
        // with hyphenated codes.
        var tables = new Dictionary<string, string> { ["en_US"] = "{\"Infra_Hello\":\"Hello {0}\"}", ["ko_KR"] = "{\"Infra_Hello\":\"안녕 {0}\"}" };
        var shipped = new Dictionary<string, string>();
        foreach (var (code, table) in tables)
        {
            var file = Path.Combine(folder, code + ".json");
            // A table that already exists is saved before it is overwritten, so finally can write
            // it back.
            if (File.Exists(file)) shipped[file] = File.ReadAllText(file);
            File.WriteAllText(file, table);
        }
        // The current language and whether a choice was already stored in PlayerPrefs are recorded
        // so finally can restore both.
        var previous = LanguageManager.Language;
        var hadChoice = PlayerPrefs.HasKey("Language");
        var changes = new List<LanguageCode>();
        Action onChanged = () => changes.Add(LanguageManager.Language);
        LanguageManager.OnLanguageChanged += onChanged;
        var label = new GameObject("Label");
        var text = label.AddComponent<TMPro.TextMeshProUGUI>();
        try
        {
            LanguageManager.SetLanguage("en-US");
            // Setting Key and SetParam is enough to fill the TextMeshPro text at once, as the next
            // assert checks.
            var languageText = label.AddComponent<LanguageText>();
            languageText.Key = "Infra_Hello";
            languageText.SetParam("Daddy");
            Assert.Equal("Hello Daddy", text.text);

            // Changing the language rewrites the label with the same parameter, without calling
            // LanguageText again.
            LanguageManager.SetLanguage("ko-KR");
            Assert.Equal("안녕 {0}", LanguageManager.Text("Infra_Hello"));
            Assert.Equal("안녕 Daddy", text.text);
            // An unknown code leaves ko_KR in place and raises no change, which is why changes
            // holds only the two real switches.
            LanguageManager.SetLanguage("xx-XX");
            Assert.Equal(LanguageCode.ko_KR, LanguageManager.ObservableLanguage.CurrentValue);
            Assert.Equal(new[] { LanguageCode.en_US, LanguageCode.ko_KR }, changes);
        }
        finally
        {
            LanguageManager.OnLanguageChanged -= onChanged;
            UnityEngine.Object.Destroy(label);
            foreach (var code in tables.Keys) File.Delete(Path.Combine(folder, code + ".json"));
            foreach (var (file, table) in shipped) File.WriteAllText(file, table);
            LanguageManager.SetLanguage(previous.ToString());
            // With no choice stored before, the key written during the test is removed.
            if (!hadChoice) PlayerPrefs.DeleteKey("Language");
            EngineDriver.Frame();
        }
    }

    private class NetworkCounter : NetworkBehaviour, IPoolable
    {
        public readonly List<string> Calls = new();
        public override void OnStartClient() => Calls.Add("StartClient");
        /// <summary>
        /// isServer tells an offline spawn from one made through the running host.
        /// </summary>
        public void OnSpawned() => Calls.Add(isServer ? "Spawned on server" : "Spawned");
        public void OnDespawned() => Calls.Add("Despawned");
    }

    [Fact]
    public void NetworkPoolManagerSpawnsThroughTheServerAndDespawnsOnRelease()
    {
        var prefab = new GameObject("NetworkPrefab").AddComponent<NetworkCounter>();
        var offline = NetworkPoolManager.Get(prefab);
        NetworkPoolManager.Release(offline); // never spawned: back to its pool
        Assert.True(PoolManager.IsPooled(offline));

        var network = new GameObject("Network").AddComponent<NetworkManager>();
        // No player is created, so the pooled counter is the only object the host spawns.
        network.autoCreatePlayer = false;
        try
        {
            network.StartHost();
            var counter = NetworkPoolManager.Get(prefab, new Vector3(3, 0, 0), Quaternion.identity);
            EngineDriver.Frame(); // the host's client starts it
            // The instance released while offline is the one handed out again, now spawned on the
            // server.
            Assert.Same(offline, counter);
            Assert.Same(counter.netIdentity, NetworkServer.spawned[counter.netId]);
            Assert.Equal(new Vector3(3, 0, 0), counter.transform.position);

            NetworkPoolManager.Release(counter);
            EngineDriver.Frame();
            Assert.False(NetworkServer.spawned.ContainsValue(counter.netIdentity));
            // In order: the offline Get, the offline Release, the host Get, the client start one
            // frame later, and the final Release.
            Assert.Equal(new[] { "Spawned", "Despawned", "Spawned on server", "StartClient", "Despawned" }, counter.Calls);
        }
        finally
        {
            network.StopHost();
            UnityEngine.Object.Destroy(network.gameObject);
            UnityEngine.Object.Destroy(prefab.gameObject);
            EngineDriver.Frame();
        }
    }

    [Fact]
    public void APhysicSkinFarBehindItsFollowPointBringsTheWholeRigThere()
    {
        // The skin prefab: the rig (anchor and limb bodies) under it, built inactive as a prefab is.
        var prefab = new GameObject("Skin");
        // Starting inactive keeps the rig's bodies from simulating until the pool's copy is
        // spawned.
        prefab.SetActive(false);
        var rig = new GameObject("Rig");
        rig.transform.SetParent(prefab.transform);
        var anchor = new GameObject("Anchor").AddComponent<Rigidbody2D>();
        anchor.transform.SetParent(rig.transform);
        var limb = new GameObject("Limb").AddComponent<Rigidbody2D>();
        limb.transform.SetParent(rig.transform);
        limb.transform.position = new Vector3(0, -1, 0);
        // With no gravity, the limb keeps its 1-unit offset below the anchor, so following
        // (30,0,0) puts it at (30,-1,0).
        anchor.gravityScale = limb.gravityScale = 0;
        var follow = new GameObject("Follow").transform;
        var controller = prefab.AddComponent<PhysicSkinController>();
        SetField(controller, "_FollowTransform", follow);
        SetField(controller, "_AnchorRigidbody", anchor);
        SetField(controller, "_simulateObject", rig);

        var skin = PoolManager.Get(controller);
        // The field is private, so the copy's rig is read by reflection rather than reusing the
        // prefab's rig.
        var skinRig = (GameObject)typeof(PhysicSkinController).GetField("_simulateObject", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(skin);
        Assert.Null(skinRig.transform.parent); // detached on spawn
        // Index 1 is the Limb, since the Anchor comes first in hierarchy order.
        var skinLimb = skinRig.GetComponentsInChildren<Rigidbody2D>()[1];
        follow.position = new Vector3(30, 0, 0);
        EngineDriver.Run(3); // at least one physics step

        Assert.Equal(new Vector3(30, -1, 0), skinLimb.transform.position);
    }

    [Fact]
    public void ARandomPositionNearACornerOfACircleBoundStaysInTheCircleWithItsPadding()
    {
        var bound = new GameObject("WorldBound") { tag = "WorldBound" }.AddComponent<CircleCollider2D>();
        // The circle is centered at the origin with radius 10; the point (9,9) lies about 12.73
        // from the center, and a padding of 1 leaves an allowed radius of 9.
        bound.radius = 10;
        try
        {
            // Every candidate near the bounding box's corner lies outside the circle, so the final fallback answers.
            var position = WorldBound.GetRandomPosition(new Vector2(9, 9), 0.5f, 1f);
            // The fallback lands on the padded circle itself, which float rounding may miss by an ulp.
            Assert.True(WorldBound.IsIn(position, 1f - 1e-5f), $"{position} is not 1 inside the circle");
        }
        finally
        {
            UnityEngine.Object.DestroyImmediate(bound.gameObject); // the cached bound reads as null and is looked up again
        }
    }

    /// <summary>The host's player heals its mate as a trait or an item does, through the heal command; the exp motes the server pays it.</summary>
    private static int HealMate(float amount)
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        try
        {
            var player = NetworkClient.localPlayer.GetComponent<Player>();
            var mate = PlayerHost.Join(network, 1);
            EngineDriver.Frame();
            // The host's player is the healer and the mate the target, so any motes paid go to the
            // host's player.
            LivingEntityManager.Instance.TakeHeal(new HealEvent(player, amount) { Target = mate });
            EngineDriver.Frame(); // the heal's RPC reaches the healer
            // Every spawned network object that has an ExpMote is counted as one mote.
            return System.Linq.Enumerable.Count(NetworkServer.spawned.Values, i => i.GetComponent<ExpMote>());
        }
        finally
        {
            PlayerHost.Stop(network, prefab);
        }
    }

    [Fact]
    public void HealingAMatePaysTheHealerItsHealExp()
    {
        Assert.Equal(1, HealMate(Database.Search<Data.PlayerStats.XpAmount>("HealOther").Factor)); // a heal worth one Factor pays one mote of 2
    }

    [Fact]
    public void AHealExpOfThirtyFiveIsPaidAsMotesOf32And2ForEachFactorHealed()
    {
        var heal = Database.Search<Data.PlayerStats.XpAmount>("HealOther");
        var amount = heal.Amount;
        // The row returned by Search is changed in place, and the heal pay reads that same object.
        heal.Amount = 35; // a rest of 1 pays nothing
        try
        {
            // The heal covers two Factors, and each pays 35 as a mote of 32 and one of 2, so 2 × 2
            // = 4 motes.
            Assert.Equal(4, HealMate(2 * heal.Factor));
        }
        finally
        {
            // The shared row gets its original Amount back, so other tests that read it are
            // unaffected.
            heal.Amount = amount;
        }
    }
}
