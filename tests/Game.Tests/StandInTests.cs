/*
 * Builds single game screens and objects by hand, fills their serialized fields through
 * PlayerHost.Serialized and Child, then advances frames with EngineDriver and checks the outcome.
 * The outcomes checked are a wave's monster count, leaderboard rows, the intro's move to the menu
 * scene, damage and heal texts, a boss ring's intro and release, and where a thrown rock lands.
 * Most objects are kept inactive while being wired, so their Awake and OnEnable run only after
 * every field is set. Each test destroys what it built and restores the scene, static events or
 * static tables it changed.
 */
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
    /// <summary>
    /// Makes a child object with a RectTransform, parented without keeping its world position so it
    /// takes the parent's local space, and returns the added component T.
    /// </summary>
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
        // The day track names the wave; the spawn track's one clip holds the spawn data.
        timeline.CreateTrack<DayTrack>().waveId = "Wave_1";
        var spawn = ((SpawnPlayableAsset)timeline.CreateTrack<SpawnTrack>().CreateClip<SpawnPlayableAsset>().asset).data;
        (spawn.count, spawn.prefabs) = (3, new[] { monster });
        var scene = new GameObject("WaveManager");
        scene.SetActive(false);
        scene.AddComponent<PlayableDirector>();
        var waves = scene.AddComponent<WaveManager>();
        // waveData is set while the object is inactive, so the manager already holds it when
        // activation runs its start-up code.
        PlayerHost.Serialized(waves, "waveData", new[] { timeline });

        scene.SetActive(true);

        // Index 0 is the first timeline in waveData.
        Assert.Equal(3, waves.GetWaveInfo(0).TotalCount);
        Object.DestroyImmediate(scene); // before its Start hooks the player's start
        Object.DestroyImmediate(monster);
    }

    [Fact]
    public async System.Threading.Tasks.Task TheGlobalLeaderboardScreenShowsTheEntriesOnTheBoard()
    {
        // Reading Instance creates the Steam manager; two frames let it start.
        _ = SteamManager.Instance;
        EngineDriver.Run(2); // Steam starts
        // The request is made first and awaited only after a frame, by which time Steam has
        // answered.
        var board = Steamworks.SteamUserStats.FindOrCreateLeaderboardAsync("ClearTime", Steamworks.LeaderboardSort.Ascending, Steamworks.LeaderboardDisplay.TimeSeconds);
        EngineDriver.Frame(); // Steam answers
        // Read as milliseconds, 3723000 is 3723 seconds, or 1 h 2 min 3 s, which is the 01:02:03
        // the test expects to see.
        await (await board).Value.SubmitScoreAsync(3723000);
        var screen = new GameObject("GlobalLeaderboard", typeof(RectTransform));
        screen.SetActive(false);
        screen.AddComponent<Canvas>();
        var ui = screen.AddComponent<GlobalLeaderboardUI>();
        // Builds an entry row with three texts, an avatar image and one member sub-entry that the
        // row keeps as originalMemberEntryUI.
        LeaderboardEntryUI Row(Component parent, string name)
        {
            var row = Child<LeaderboardEntryUI>(parent, name);
            foreach (var field in new[] { "rankText", "userNameText", "userTimeText" }) PlayerHost.Serialized(row, field, Child<TextMeshProUGUI>(row, field));
            PlayerHost.Serialized(row, "userProfileImage", Child<RawImage>(row, "avatar"));
            var member = Child<LeaderboardMemberEntryUI>(row, "member");
            PlayerHost.Serialized(member, "memberProfileImage", member.gameObject.AddComponent<Image>());
            PlayerHost.Serialized(member, "memberNameText", Child<TextMeshProUGUI>(member, "name"));
            PlayerHost.Serialized(row, "originalMemberEntryUI", member);
            return row;
        }
        var scroll = Child<ScrollRect>(screen.transform, "scroll");
        var view = scroll.gameObject.AddComponent<LeaderboardVirtualScrollView>();
        var viewport = Child<RectTransform>(scroll, "viewport");
        // The viewport gets a size of 800 by 450 so the virtual scroll view has room to lay out
        // rows.
        viewport.sizeDelta = new Vector2(800, 450);
        PlayerHost.Serialized(view, "viewport", viewport);
        PlayerHost.Serialized(view, "content", Child<RectTransform>(viewport, "content"));
        // The template row under the scroll becomes the view's entryPrefab.
        var template = Row(scroll, "template");
        PlayerHost.Serialized(view, "entryPrefab", template);
        PlayerHost.Serialized(ui, "virtualScrollView", view);
        PlayerHost.Serialized(ui, "rectTransform", (RectTransform)scroll.transform);
        // A second row, outside the scroll, is the pinned row for the current player.
        PlayerHost.Serialized(ui, "currentPlayerEntryUI", Row(screen.transform, "you"));

        screen.SetActive(true);
        // Five frames let the screen read the board and fill its rows.
        EngineDriver.Run(5);

        // Only active rows that hold an entry count, which leaves the template row out.
        var shown = Object.FindObjectsByType<LeaderboardEntryUI>(FindObjectsSortMode.None).Where(r => r.isActiveAndEnabled && r.LeaderboardEntry.Value != null).ToArray();
        Assert.Equal(2, shown.Length); // the board's row and the pinned row of the player
        // The first shown row must carry the rank and the formatted time among its texts.
        var texts = shown[0].GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text).ToArray();
        Assert.Contains("#1", texts);
        Assert.Contains("01:02:03", texts);
        Object.Destroy(screen);
        EngineDriver.Frame();
        // The board and its scores are removed from SteamUserStats' static tables so later tests
        // start without them.
        Steamworks.SteamUserStats.Boards.Remove("ClearTime");
        Steamworks.SteamUserStats.Scores.Remove("ClearTime");
    }

    [Fact]
    public void TheIntroShowsTheLogoSheetAndLoadsTheMenu()
    {
        // The active scene is remembered so it can be loaded again after the intro has moved to
        // NewMenu.
        var scene = SceneManager.GetActiveScene().name;
        var canvas = new GameObject("Intro", typeof(RectTransform));
        canvas.SetActive(false);
        // The intro's parts are wired while the canvas is inactive, so it starts only after the
        // last field is set.
        var intro = canvas.AddComponent<IntroController>();
        PlayerHost.Serialized(intro, "gridLayout", Child<GridLayoutGroup>(canvas.transform, "grid"));
        PlayerHost.Serialized(intro, "text", Child<TextMeshProUGUI>(canvas.transform, "text"));
        PlayerHost.Serialized(intro, "fade", Child<Image>(canvas.transform, "fade"));
        PlayerHost.Serialized(intro, "audioSource", canvas.AddComponent<AudioSource>());
        PlayerHost.Serialized(intro, "flashWarning", Child<TextMeshProUGUI>(canvas.transform, "warning"));

        canvas.SetActive(true);
        // 600 frames cover the logo sheet, the fade and the scene load.
        EngineDriver.Run(600);

        Assert.Equal("NewMenu", SceneManager.GetActiveScene().name);
        SceneManager.LoadScene(scene);
        EngineDriver.Frame();
    }

    [Fact]
    public void AMonsterHitByThePlayerShowsItsDamageTextAndAHealedPlayerItsHealText()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        var player = NetworkClient.localPlayer.GetComponent<Player>();
        var managers = new GameObject("Managers");
        // The managers object holding DisplayTextCanvas is spawned on the server; the texts appear
        // under the canvas.
        var canvas = managers.AddComponent<DisplayTextCanvas>();
        NetworkServer.Spawn(managers);
        // Kept in text so it is destroyed at the end along with the others.
        var text = DisplayTextUtility.DisplayTextPrefab.gameObject.AddComponent<TextMeshPro>(); // the prefab's text
        var monster = new GameObject("Monster");
        monster.SetActive(false);
        var entity = monster.AddComponent<LivingEntity>();
        entity.SetId("Entity_MeleeMonster_03"); // no armour
        entity.AdditiveCollider2Ds = new Collider2D[0];
        PlayerHost.Serialized(entity, "spriteTransform", monster.transform);
        monster.AddComponent<NpcDamageFeedback>();
        monster.SetActive(true);
        NetworkServer.Spawn(monster);
        EngineDriver.Run(2); // the monster starts
        Random.InitState(1); // the texts' lifetimes are rolled, some as short as a frame: these rolls keep both up

        // 4 damage from the player to the monster and 3 healing to the player land in the same
        // frame.
        entity.TakeDamage(new AttackEvent(player, 4f));
        player.OnTakeHeal(new HealEvent(player, 3f));
        EngineDriver.Run(6);

        // The texts are sorted so the check doesn't depend on the order they appear: the 4 damage
        // shows as "4" and the 3 healing as "+3".
        Assert.Equal(new[] { "+3", "4" }, canvas.GetComponentsInChildren<DisplayText>().Select(t => t.Text.text).OrderBy(t => t));
        foreach (var o in new Object[] { text, managers, monster }) Object.Destroy(o);
        PlayerHost.Stop(network, prefab);
    }

    [Fact]
    public void ABossRingSpawnedFromItsPrefabPlaysItsIntroAndReleasesTheBoss()
    {
        // With autoCreatePlayer off, only the boss and the ring are spawned in this test.
        var network = new GameObject("network").AddComponent<NetworkManager>();
        network.autoCreatePlayer = false;
        network.StartHost();
        var scene = SceneManager.GetActiveScene().name;
        SceneManager.LoadScene("GameMerge"); // bosses spawn only in the game's scene
        EngineDriver.Frame();
        var boss = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("Entity_SnakeBoss_198").WaitForCompletion(); // the prefab its row names
        boss.AddComponent<NetworkIdentity>();
        var bossEntity = boss.AddComponent<LivingEntity>();
        bossEntity.SetId("Entity_SnakeBoss_198");
        bossEntity.AdditiveCollider2Ds = new Collider2D[0];
        PlayerHost.Serialized(bossEntity, "spriteTransform", boss.transform);
        // The boss gets the animation, physics, network animation, movement, watch and boss
        // components.
        foreach (var type in new[] { typeof(Animator), typeof(Rigidbody2D), typeof(CustomNetworkAnimator), typeof(BossMove), typeof(BossWatch), typeof(BossBase) })
            boss.AddComponent(type);
        // A one-second audio clip forms the intro; with extrapolation None the director stops at
        // the clip's end.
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
        PlayerHost.Serialized(ringPrefab, "bossPrefab", bossEntity);
        PlayerHost.Serialized(ringPrefab, "bossController", controller);
        // The ring is taken from the network pool, not used as the prefab itself.
        var ring = NetworkPoolManager.Get(ringPrefab, Vector3.zero, Quaternion.identity);

        ring.OnFloorReady(); // a floor's boss comes at once
        EngineDriver.Run(10);
        // Exactly one spawned object carries BossBase, and that is the boss.
        var spawned = NetworkServer.spawned.Values.Select(i => i.GetComponent<BossBase>()).Single(b => b != null);
        Assert.Equal((true, true), (ring.isPlaying, spawned.PauseBoss));
        // While the intro plays, the boss sits under the controller inside the ring: boss, then
        // controller, then ring.
        Assert.Same(ring.transform, spawned.transform.parent.parent);
        // After 60 more frames the intro must have ended, with the boss unpaused and unparented.
        EngineDriver.Run(60);

        Assert.Equal((false, false), (ring.isPlaying, spawned.PauseBoss));
        Assert.Null(spawned.transform.parent);
        // The ring and its container leave their handlers on these static events.
        PlayerManager.OnPlayerRemoved -= (System.Action<int, int>)System.Delegate.CreateDelegate(typeof(System.Action<int, int>), ring, "OnPlayerRemoved");
        PlayerManager.OnLocalPlayerInitialized -= (System.Action)System.Delegate.CreateDelegate(typeof(System.Action), BossRingContaner.Instance, "OnLocalPlayerInitialized");
        network.StopHost();
        foreach (var o in new Object[] { network.gameObject, prefab, boss, ring.gameObject, spawned.gameObject }) Object.Destroy(o);
        // The remembered scene is loaded again, and one frame lets it take effect.
        SceneManager.LoadScene(scene);
        EngineDriver.Frame();
    }

    [Fact]
    public void ARockChargedAndThrownAtTheMouseDeviceLandsWhereItPoints()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        Controls.Instance.Player.Enable(); // as the game does on entering a player scene
        var player = NetworkClient.localPlayer.GetComponent<Player>();
        // The rock starts 0.3 units right of the origin, beside the player.
        var rock = new GameObject("Item_Rock"); // as its prefab holds it, beside the player
        rock.SetActive(false);
        rock.transform.position = new Vector3(0.3f, 0, 0);
        var item = rock.AddComponent<Item>();
        (item.id, item.itemSpriteTransform) = ("Item_Rock", new GameObject("Sprite").transform);
        item.itemSpriteTransform.SetParent(rock.transform, false);
        rock.AddComponent<ItemEventBehaviour>();
        rock.SetActive(true);
        NetworkServer.Spawn(rock);
        EngineDriver.Frame(); // the host's client starts it
        // Holding E for two frames picks the rock up.
        var (pickup, mouse) = ((UnityEngine.InputSystem.Controls.KeyControl)Keyboard.current["e"], Mouse.current);
        pickup.SetValue(1);
        EngineDriver.Run(2);
        pickup.SetValue(0);
        // The target is 3 units right of the player's centre.
        var target = player.CenterPos + new Vector2(3, 0);

        mouse.position.SetValue(Camera.main.WorldToScreenPoint(target));
        mouse.rightButton.SetValue(1); // charges
        EngineDriver.Run(30);
        // After 30 frames of charging, Define.MousePos reads the target's world point back from
        // the mouse.
        Assert.Equal(target, Define.MousePos);
        mouse.rightButton.SetValue(0); // and throws
        EngineDriver.Run(60);

        Assert.True(item.IsGrounded);
        // Equal within three decimals, so the rock lands on the target.
        Assert.Equal(0f, Vector2.Distance(target, rock.transform.position), 3);
        // The mouse and action map are reset by hand here, since this test has no finally block.
        mouse.position.SetValue(Vector2.zero);
        Controls.Instance.Player.Disable();
        Object.Destroy(rock);
        PlayerHost.Stop(network, prefab);
    }
}
