using System.Collections.Generic;
using System.Linq;
using Mirror;
using Steam;
using Steam.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using UnityEngine.Timeline;
using UnityEngine.UI;
using Wave.Day;
using Wave.Spawn;
using Xunit;

public class StandInTests
{
    // The engine runs these [RuntimeInitializeOnLoadMethod]s at boot; the test assembly boots nothing of the game.
    static StandInTests()
    {
        GameStatistic.Init();
        typeof(DisplayTextUtility).GetMethod("Initialize", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
    }

    // What a prefab or scene holds in its serialized fields.
    private static void Serialized(object target, string field, object value)
    {
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
        var type = target.GetType();
        while (type.GetField(field, flags) == null) type = type.BaseType;
        type.GetField(field, flags).SetValue(target, value);
    }

    private static T Child<T>(Component parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    [Fact]
    public void AWaveCountsTheMonstersOfItsPrefabs()
    {
        var monster = new GameObject("Monster_Slime"); // a prefab: inactive, its identity on its root
        monster.SetActive(false);
        monster.AddComponent<NetworkIdentity>();
        var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
        timeline.CreateTrack<DayTrack>().waveId = "Wave_1";
        var spawn = ((SpawnPlayableAsset)timeline.CreateTrack<SpawnTrack>().CreateClip<SpawnPlayableAsset>().asset).data;
        (spawn.count, spawn.prefabs) = (3, new[] { monster });
        var scene = new GameObject("WaveManager");
        scene.SetActive(false);
        scene.AddComponent<PlayableDirector>();
        var waves = scene.AddComponent<WaveManager>();
        Serialized(waves, "waveData", new[] { timeline });

        scene.SetActive(true);

        Assert.Equal(3, waves.GetWaveInfo(0).TotalCount);
        Object.DestroyImmediate(scene); // before its Start hooks the player's start
        Object.DestroyImmediate(monster);
    }

    [Fact]
    public async System.Threading.Tasks.Task TheGlobalLeaderboardScreenShowsTheEntriesOnTheBoard()
    {
        _ = SteamManager.Instance;
        EngineDriver.Run(2); // Steam starts
        var board = Steamworks.SteamUserStats.FindOrCreateLeaderboardAsync("ClearTime", Steamworks.LeaderboardSort.Ascending, Steamworks.LeaderboardDisplay.TimeSeconds);
        EngineDriver.Frame(); // Steam answers
        await (await board).Value.SubmitScoreAsync(3723000);
        var screen = new GameObject("GlobalLeaderboard", typeof(RectTransform));
        screen.SetActive(false);
        screen.AddComponent<Canvas>();
        var ui = screen.AddComponent<GlobalLeaderboardUI>();
        LeaderboardEntryUI Row(Component parent, string name)
        {
            var row = Child<LeaderboardEntryUI>(parent, name);
            foreach (var field in new[] { "rankText", "userNameText", "userTimeText" }) Serialized(row, field, Child<TextMeshProUGUI>(row, field));
            Serialized(row, "userProfileImage", Child<RawImage>(row, "avatar"));
            var member = Child<LeaderboardMemberEntryUI>(row, "member");
            Serialized(member, "memberProfileImage", member.gameObject.AddComponent<Image>());
            Serialized(member, "memberNameText", Child<TextMeshProUGUI>(member, "name"));
            Serialized(row, "originalMemberEntryUI", member);
            return row;
        }
        var scroll = Child<ScrollRect>(screen.transform, "scroll");
        var view = scroll.gameObject.AddComponent<LeaderboardVirtualScrollView>();
        var viewport = Child<RectTransform>(scroll, "viewport");
        viewport.sizeDelta = new Vector2(800, 450);
        Serialized(view, "viewport", viewport);
        Serialized(view, "content", Child<RectTransform>(viewport, "content"));
        var template = Row(scroll, "template");
        Serialized(view, "entryPrefab", template);
        Serialized(ui, "virtualScrollView", view);
        Serialized(ui, "rectTransform", (RectTransform)scroll.transform);
        Serialized(ui, "currentPlayerEntryUI", Row(screen.transform, "you"));

        screen.SetActive(true);
        EngineDriver.Run(5);

        var shown = Object.FindObjectsByType<LeaderboardEntryUI>(FindObjectsSortMode.None).Where(r => r.isActiveAndEnabled && r.LeaderboardEntry.Value != null).ToArray();
        Assert.Equal(2, shown.Length); // the board's row and the pinned row of the player
        var texts = shown[0].GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
        Assert.Contains("#1", texts);
        Assert.Contains("01:02:03", texts);
        Object.Destroy(screen);
        EngineDriver.Frame();
        Steamworks.SteamUserStats.Boards.Remove("ClearTime");
        Steamworks.SteamUserStats.Scores.Remove("ClearTime");
    }

    [Fact]
    public void TheIntroShowsTheLogoSheetAndLoadsTheMenu()
    {
        var scene = SceneManager.GetActiveScene().name;
        var canvas = new GameObject("Intro", typeof(RectTransform));
        canvas.SetActive(false);
        var intro = canvas.AddComponent<IntroController>();
        Serialized(intro, "gridLayout", Child<GridLayoutGroup>(canvas.transform, "grid"));
        Serialized(intro, "text", Child<TextMeshProUGUI>(canvas.transform, "text"));
        Serialized(intro, "fade", Child<Image>(canvas.transform, "fade"));
        Serialized(intro, "audioSource", canvas.AddComponent<AudioSource>());
        Serialized(intro, "flashWarning", Child<TextMeshProUGUI>(canvas.transform, "warning"));

        canvas.SetActive(true);
        EngineDriver.Run(600);

        Assert.Equal("NewMenu", SceneManager.GetActiveScene().name);
        SceneManager.LoadScene(scene);
        EngineDriver.Frame();
    }

    // A data sheet's rows, until the sheets ship.
    private static void LoadRows(string table, string rows)
    {
        var directory = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "standin-rows-" + System.Guid.NewGuid())).FullName;
        System.IO.File.WriteAllText(System.IO.Path.Combine(directory, table + ".json"), rows);
        CyvaVan.Data.Database.Load(directory);
        System.IO.Directory.Delete(directory, true);
    }

    // The host as the game starts it (CustomNetworkManager with the player prefab), and its local player.
    private static Player Host(out NetworkManager network, params System.Type[] parts)
    {
        const string row = "[{\"Id\":\"Entity_Player\",\"EntityType\":\"Player\",\"AttackTargets\":\"Monster\",\"TeamType\":\"Player\",\"Stats\":{\"MaxHealth\":10}},"
            + "{\"Id\":\"Monster_Slime\",\"EntityType\":\"Monster\",\"TeamType\":\"Monster\",\"Stats\":{\"MaxHealth\":10,\"Armor\":0}}]";
        LoadRows("Data.Entity", row); // until the sheets ship
        LoadRows("Data.LivingEntity", row);
        var prefab = (GameObject)typeof(InfraTests).GetMethod("PlayerPrefab", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
        foreach (var part in parts) prefab.AddComponent(part);
        network = new GameObject("Network").AddComponent<CustomNetworkManager>();
        network.playerPrefab = prefab;
        EngineDriver.Run(2); // Steam starts
        network.StartHost();
        return NetworkClient.localPlayer.GetComponent<Player>();
    }

    private static void StopHost(NetworkManager network, params Object[] objects)
    {
        network.StopHost();
        foreach (var o in objects.Append(network.gameObject).Append(network.playerPrefab)) Object.Destroy(o);
        EngineDriver.Frame();
        LoadRows("Data.LivingEntity", "[]");
        CyvaVan.Data.Database.Load(CyvaVan.Data.Database.DefaultDirectory);
    }

    [Fact]
    public void AMonsterHitByThePlayerShowsItsDamageTextAndAHealedPlayerItsHealText()
    {
        var player = Host(out var network);
        var managers = new GameObject("Managers");
        managers.AddComponent<LivingEntityManager>();
        var canvas = managers.AddComponent<DisplayTextCanvas>();
        NetworkServer.Spawn(managers);
        var text = DisplayTextUtility.DisplayTextPrefab.gameObject.AddComponent<TextMeshPro>(); // the prefab's text
        var monster = new GameObject("Slime");
        monster.SetActive(false);
        var entity = monster.AddComponent<LivingEntity>();
        entity.SetId("Monster_Slime");
        entity.AdditiveCollider2Ds = new Collider2D[0];
        Serialized(entity, "spriteTransform", monster.transform);
        monster.AddComponent<NpcDamageFeedback>();
        monster.SetActive(true);
        NetworkServer.Spawn(monster);
        EngineDriver.Run(5); // the player starts

        entity.TakeDamage(new AttackEvent(player, 4f));
        player.OnTakeHeal(new HealEvent(player, 3f));
        EngineDriver.Run(6);

        Assert.Equal(new[] { "+3", "4" }, canvas.GetComponentsInChildren<DisplayText>().Select(t => t.Text.text).OrderBy(t => t));
        Object.Destroy(text);
        StopHost(network, managers, monster);
    }

    [Fact]
    public void ABossRingSpawnedFromItsPrefabPlaysItsIntroAndReleasesTheBoss()
    {
        const string row = "[{\"Id\":\"Boss_Test\",\"EntityType\":\"Monster\",\"TeamType\":\"Monster\",\"Prefab\":\"Boss_Test\",\"Stats\":{\"MaxHealth\":100}}]";
        foreach (var table in new[] { "Data.Entity", "Data.LivingEntity", "Data.MonsterEntity" }) LoadRows(table, row); // until the sheets ship
        var network = new GameObject("network").AddComponent<NetworkManager>();
        network.autoCreatePlayer = false;
        network.StartHost();
        var scene = SceneManager.GetActiveScene().name;
        SceneManager.LoadScene("GameMerge"); // bosses spawn only in the game's scene
        EngineDriver.Frame();
        var boss = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("Boss_Test").WaitForCompletion(); // the prefab its row names
        boss.AddComponent<NetworkIdentity>();
        var bossEntity = boss.AddComponent<LivingEntity>();
        bossEntity.SetId("Boss_Test");
        bossEntity.AdditiveCollider2Ds = new Collider2D[0];
        Serialized(bossEntity, "spriteTransform", boss.transform);
        foreach (var type in new[] { typeof(Animator), typeof(Rigidbody2D), typeof(CustomNetworkAnimator), typeof(BossMove), typeof(BossWatch), typeof(BossBase) })
            boss.AddComponent(type);
        var intro = ScriptableObject.CreateInstance<TimelineAsset>();
        intro.CreateTrack<AudioTrack>().CreateClip<AudioPlayableAsset>().duration = 1;
        var prefab = new GameObject("BossRing");
        prefab.SetActive(false);
        prefab.AddComponent<NetworkIdentity>();
        var director = prefab.AddComponent<PlayableDirector>();
        (director.playableAsset, director.extrapolationMode) = (intro, DirectorWrapMode.None);
        var controller = new GameObject("BossController").transform;
        controller.SetParent(prefab.transform);
        var ringPrefab = prefab.AddComponent<BossRing>();
        Serialized(ringPrefab, "bossPrefab", bossEntity);
        Serialized(ringPrefab, "bossController", controller);
        var ring = NetworkPoolManager.Get(ringPrefab, Vector3.zero, Quaternion.identity);

        ring.OnFloorReady(); // a floor's boss comes at once
        EngineDriver.Run(10);
        var spawned = NetworkServer.spawned.Values.Select(i => i.GetComponent<BossBase>()).Single(b => b != null);
        Assert.Equal((true, true), (ring.isPlaying, spawned.PauseBoss));
        Assert.Same(ring.transform, spawned.transform.parent.parent);
        EngineDriver.Run(60);

        Assert.Equal((false, false), (ring.isPlaying, spawned.PauseBoss));
        Assert.Null(spawned.transform.parent);
        // The ring and its container leave their handlers on these static events.
        PlayerManager.OnPlayerRemoved -= (System.Action<int, int>)System.Delegate.CreateDelegate(typeof(System.Action<int, int>), ring, "OnPlayerRemoved");
        PlayerManager.OnLocalPlayerInitialized -= (System.Action)System.Delegate.CreateDelegate(typeof(System.Action), BossRingContaner.Instance, "OnLocalPlayerInitialized");
        network.StopHost();
        foreach (var o in new Object[] { network.gameObject, prefab, boss, ring.gameObject, spawned.gameObject }) Object.Destroy(o);
        SceneManager.LoadScene(scene);
        EngineDriver.Frame();
        CyvaVan.Data.Database.Load(CyvaVan.Data.Database.DefaultDirectory);
    }

    [Fact]
    public void TheLocalPlayerAimsWhereTheMouseDeviceIs()
    {
        var player = Host(out var network, typeof(PlayerInput), typeof(PlayerConditionController), typeof(PlayerWatching), typeof(PlayerThrow), typeof(VisualController), typeof(PlayerController));
        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        camera.orthographic = true;
        camera.transform.position = new Vector3(0, 0, -10);
        EngineDriver.Run(5); // the player starts
        player.PlayerController.PlayerType = PlayerType.Local; // what the game does not do yet for the host's player
        var mouse = Mouse.current.position;

        mouse.SetValue(camera.WorldToScreenPoint(player.CenterPos + new Vector2(3, 0)));
        EngineDriver.Frame();

        Assert.Equal(player.CenterPos + new Vector2(3, 0), Define.MousePos);
        mouse.SetValue(Vector2.zero);
        StopHost(network, camera.gameObject);
    }
}
