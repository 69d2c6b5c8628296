/*
 * Builds Unity scenes by hand and checks session-level game behaviour: singleton lifetimes, the
 * lobby's ready flow and countdown, the tutorial's transport switch, day-cycle pause and night
 * transitions, leveling, item collectors, effect pooling, pathfinding and UI broadcasts. Each test
 * creates its GameObjects and components directly. It often fills private serialized fields
 * through reflection or `PlayerHost.Serialized` while the object is still inactive. It then
 * advances the engine with `EngineDriver.Frame` or `Run`. Most tests that start a host stop it,
 * destroy what they made and run one more frame, so destroyed objects are gone before the next
 * test starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CyvaVan.Data;
using Data.PlayerStats;
using Mirror;
using TitleMenu.MainMenu;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The tests share global engine state: the active scene, the `NetworkServer` and `NetworkClient`
/// statics, `Controls.Instance` and the loaded `Database`. That is why each test tears its state
/// down at the end.
/// </summary>
public class SessionTests
{
    /// <summary>
    /// With an application lifetime, the test expects this singleton's GameObject to end up outside
    /// the active scene.
    /// </summary>
    [SingletonLifeTime(LifeTime.Application)]
    private class ApplicationNetworkSingleton : NetworkSingleton<ApplicationNetworkSingleton>
    {
    }

    /// <summary>
    /// Without the attribute this singleton keeps the default lifetime, and the test expects it to
    /// stay in the active scene.
    /// </summary>
    private class SceneNetworkSingleton : NetworkSingleton<SceneNetworkSingleton>
    {
    }

    [Fact]
    public void NetworkSingletonOutlivesTheSceneOnlyWithALongerLifeTime()
    {
        // The scene is captured before any object is created, so both objects are compared against
        // the scene they were made in.
        var active = SceneManager.GetActiveScene();
        var scene = new GameObject("Scene").AddComponent<SceneNetworkSingleton>();
        var application = new GameObject("Application").AddComponent<ApplicationNetworkSingleton>();

        // Adding the component is enough to make it `Instance`; no frame runs in between.
        Assert.Same(scene, SceneNetworkSingleton.Instance);
        Assert.Equal(active, scene.gameObject.scene);
        Assert.NotEqual(active, application.gameObject.scene);
    }

    [Fact]
    public void AllPlayersReadyCountsDownAndTakesTheHostFromLobbyIntoGameMerge()
    {
        var manager = new GameObject("NetworkManager").AddComponent<CustomNetworkManager>();
        // Starting the host loads "Lobby" as the online scene. With `autoCreatePlayer` off, no
        // player prefab is needed.
        manager.onlineScene = "Lobby";
        manager.autoCreatePlayer = false;
        manager.StartHost();
        // The scene change takes one frame before the active scene reports "Lobby".
        EngineDriver.Frame();
        Assert.Equal("Lobby", SceneManager.GetActiveScene().name);
        var lobby = new GameObject("LobbyManager").AddComponent<LobbyManager>();
        NetworkServer.Spawn(lobby.gameObject); // the scene's network object, spawned with it
        var countdown = new GameObject("Countdown");
        countdown.AddComponent<TextMeshProUGUI>();
        countdown.AddComponent<LanguageText>();
        countdown.AddComponent<GameStartController>();
        EngineDriver.Run(2); // its Start waits into the next frame's update for the lobby before listening

        // Connection 0 is the host's own. With no other connection, this one ready player makes
        // everyone ready.
        lobby.ServerAddReadyPlayer(0);
        EngineDriver.Frame(); // the host's client hears all are ready
        // Once the countdown has begun, new joins are closed.
        Assert.False(LobbyAuthenticator.IsCanJoin);
        // After 240 frames the countdown has not finished and the host is still in the lobby. The
        // 65 further frames below let it run out and the scene change to GameMerge.
        EngineDriver.Run(4 * 60);
        Assert.Equal("Lobby", SceneManager.GetActiveScene().name);
        EngineDriver.Run(60 + 5);

        Assert.Equal("GameMerge", SceneManager.GetActiveScene().name);
        Assert.True(NetworkServer.active);
        Assert.True(NetworkClient.ready);
        manager.StopHost();
        Object.Destroy(manager.gameObject);
        EngineDriver.Frame();
    }

    [Fact]
    public void ThePlayerTakesItsReadyButtonWithEAndEatsItWithCAndTheLobbyCountsDown()
    {
        // The prefab is deactivated before components are added, so their Awake does not run on
        // the loaded asset itself.
        var button = Resources.Load<GameObject>("Item_ReadyButton"); // the prefab its row names
        button.SetActive(false);
        button.AddComponent<NetworkIdentity>();
        var item = button.AddComponent<Item>();
        (item.id, item.itemSpriteTransform) = ("Item_ReadyButton", button.transform);
        button.AddComponent<ItemEventBehaviour>();
        var traitPrefab = new GameObject("TraitInitializer");
        traitPrefab.SetActive(false);
        var lobby = new GameObject("Lobby", typeof(NetworkIdentity), typeof(LobbyManager), typeof(ReadyButtonSpawner)); // the lobby scene's network objects, spawned with the host
        // Writes the trait manager's private `traitPrefab` field by name, pointing it at an
        // inactive `TraitInitializer`.
        PlayerHost.Serialized(lobby.AddComponent<Traits.TraitManager>(), "traitPrefab", traitPrefab.AddComponent<Traits.TraitInitializer>());
        var countdown = new GameObject("Countdown", typeof(TextMeshProUGUI), typeof(LanguageText), typeof(GameStartController));
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab); // its player's button jumps out within its reach
        // The Player action map must be enabled for the simulated key presses to reach the local
        // player. The finally block disables it again.
        Controls.Instance.Player.Enable();
        try
        {
            // The 40 frames give the host's ready button time to spawn and land within the
            // player's reach before E is pressed.
            EngineDriver.Run(40);
            PlayerTests.Press("e", 0);
            PlayerTests.Eat(PlayerManager.LocalPlayer);

            // Eating the button marks exactly connection 0 ready. That closes joining and shows
            // the countdown text.
            Assert.Equal(new[] { 0 }, LobbyManager.Instance.ReadyPlayers);
            Assert.False(LobbyAuthenticator.IsCanJoin);
            Assert.True(countdown.GetComponent<TextMeshProUGUI>().enabled);
        }
        finally
        {
            Controls.Instance.Player.Disable();
            // The cleanup runs in finally, so a failed assertion still leaves no objects and no
            // running host behind.
            foreach (var o in new Object[] { button, traitPrefab, lobby, countdown }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }

    [Fact]
    public void PausingTheDayCycleTellsItsListenersPauseThenPlay()
    {
        var cycle = new GameObject("DayCycle").AddComponent<DayCycleManager>();
        var states = new List<PlayState>();
        cycle.OnPlayStateChange += states.Add;

        // The event fires only when the value changes. Tracing it: true gives Pause, the second
        // true gives nothing, false gives Play, and true gives Pause again.
        cycle.IsPaused = true;
        cycle.IsPaused = true;
        cycle.IsPaused = false;
        cycle.IsPaused = true;

        Assert.Equal(new[] { PlayState.Pause, PlayState.Play, PlayState.Pause }, states);
        Object.Destroy(cycle.gameObject);
        EngineDriver.Frame();
    }

    /// <summary>
    /// An empty transport whose two instances are told apart only by reference, as the online and
    /// the local transport.
    /// </summary>
    private class PeerTransport : Transport
    {
    }

    [Fact]
    public void TutorialHostsOnTheLocalTransportAndTheMenuSwitchesBackToOnline()
    {
        var go = new GameObject("NetworkManager");
        var manager = go.AddComponent<CustomNetworkManager>();
        var (online, local) = (go.AddComponent<PeerTransport>(), go.AddComponent<PeerTransport>());
        (manager.transport, manager.networkAddress) = (online, "lobby-owner");
        var connection = go.AddComponent<LocalConnection>();
        // `LocalConnection` keeps both transports in private fields, so the test fills them
        // through reflection.
        typeof(LocalConnection).GetField("onlineTransport", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(connection, online);
        typeof(LocalConnection).GetField("localTransport", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(connection, local);

        // Triggering the tutorial hosts on the local transport at "localhost" and loads the
        // Tutorial scene within one frame.
        new GameObject("TutorialButton").AddComponent<StartTutorial>().Trigger();
        EngineDriver.Frame();
        Assert.Equal("Tutorial", SceneManager.GetActiveScene().name);
        Assert.Same(local, Transport.active);
        Assert.Equal("localhost", manager.networkAddress);
        manager.StopHost();
        EngineDriver.Frame();
        // Adding a fresh StartTutorial after the host stops is enough, with no frame run, to put
        // the online transport and the saved address back.
        var menu = new GameObject("TutorialButton").AddComponent<StartTutorial>();

        Assert.Same(online, manager.transport);
        Assert.Equal("lobby-owner", manager.networkAddress);
        Object.Destroy(go);
        Object.Destroy(menu.gameObject);
        EngineDriver.Frame();
    }

    [Fact]
    public void EnoughExpLevelsThePlayerUpByTheLevelTable()
    {
        // A directory with a GUID in its name keeps this sheet apart from other runs.
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "session-sheets-" + Guid.NewGuid())).FullName;
        // The file is named after the row type's full name plus ".json". `Database.Load` reads the
        // sheet for `PlayerStatPerLevel` under this name.
        var file = Path.Combine(directory, typeof(PlayerStatPerLevel).FullName + ".json");
        // Level 2 needs 10 exp and level 3 needs 20.
        File.WriteAllText(file, "[{\"Id\":\"2\",\"NeedExp\":10},{\"Id\":\"3\",\"NeedExp\":20}]");
        Database.Load(directory);
        // The parts of the prefabs that leveling up reads.
        UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("EXPEffect").WaitForCompletion().AddComponent<Effect>();
        var managers = new GameObject("Managers");
        managers.AddComponent<EffectManager>();
        managers.AddComponent<NPCTextManager>();
        var go = new GameObject("Player");
        // The player stays inactive while its private fields and data are filled in, so its
        // components first run with a complete setup.
        go.SetActive(false);
        new GameObject("Foot").AddComponent<PlayerFoot>().transform.SetParent(go.transform);
        go.AddComponent<Traits.TraitHolder>();
        go.AddComponent<PlayerObjectController>();
        var level = go.AddComponent<PlayerLevel>();
        typeof(PlayerLevel).GetField("levelUpEffect", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(level, new GameObject("LevelUpEffect"));
        var player = go.AddComponent<Player>();
        typeof(LivingEntity).GetField("spriteTransform", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(player, go.transform);
        player.AdditiveCollider2Ds = new Collider2D[0];
        ((Entity)player).Data = player.Data = new Data.LivingEntity { Id = "Entity_Player", EntityType = EntityType.Player };
        go.SetActive(true);
        EngineDriver.Frame();
        var (exps, levels) = (new List<int>(), new List<int>());
        level.OnExpChanged += exps.Add;
        level.OnLevelUp += levels.Add;

        // Tracing the gains: 5 exp gives 5. Adding 20 gives 25, which is at least the 10 needed
        // for level 2, so the player levels to 2 and keeps 25 - 10 = 15. 15 is below the 20 needed
        // for level 3, so no further level follows. `OnExpChanged` reports 25 before the level-up
        // and 15 after it.
        player.TakeExp(5);
        player.TakeExp(20);

        Assert.Equal(new[] { 5, 25, 15 }, exps);
        Assert.Equal(new[] { 2 }, levels);
        Assert.Equal((2, 15), (level.Level, level.Exp));
        // The sheet is emptied and reloaded, so later tests do not inherit this level table.
        File.WriteAllText(file, "[]");
        Database.Load(directory);
        Directory.Delete(directory, true);
        Object.Destroy(go);
        Object.Destroy(managers);
        EngineDriver.Frame();
    }

    [Fact]
    public void TheLobbyWaitsForEveryConnectedPlayerBeforeAllReady()
    {
        var manager = new GameObject("NetworkManager").AddComponent<CustomNetworkManager>();
        manager.autoCreatePlayer = false;
        manager.StartHost();
        // A client that has joined but whose player has not spawned yet.
        NetworkServer.connections[1] = new NetworkConnectionToClient(1);
        var lobby = new GameObject("LobbyManager").AddComponent<LobbyManager>();
        NetworkServer.Spawn(lobby.gameObject); // the scene's network object
        var allReady = 0;
        lobby.OnAllPlayerReady += () => allReady++;

        // Readying connection 0 twice does not fire the event while connection 1 is not ready.
        // `ReadyPlayers` later holds 0 only once.
        lobby.ServerAddReadyPlayer(0);
        lobby.ServerAddReadyPlayer(0);
        EngineDriver.Frame(); // what the server sent reaches the host's client
        Assert.Equal(0, allReady);
        // With connection 1 ready, every connection is ready, and the event fires exactly once
        // after the frame delivers the server's update.
        lobby.ServerAddReadyPlayer(1);
        EngineDriver.Frame();

        Assert.Equal(1, allReady);
        Assert.Equal(new[] { 0, 1 }, lobby.ReadyPlayers);
        manager.StopHost();
        Object.Destroy(manager.gameObject);
        Object.Destroy(lobby.gameObject);
        EngineDriver.Frame();
    }

    [Fact]
    public void OverlappingMoveFreezesHoldThePlayerUntilEachIsReleased()
    {
        var manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        manager.autoCreatePlayer = false;
        manager.StartHost();
        var go = new GameObject("Player");
        go.SetActive(false);
        new GameObject("Foot").AddComponent<PlayerFoot>().transform.SetParent(go.transform);
        go.AddComponent<PlayerObjectController>();
        var player = go.AddComponent<Player>();
        typeof(LivingEntity).GetField("spriteTransform", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(player, go.transform);
        player.AdditiveCollider2Ds = new Collider2D[0];
        ((Entity)player).Data = player.Data = new Data.LivingEntity { Id = "Entity_Player", EntityType = EntityType.Player };
        go.SetActive(true);
        NetworkServer.Spawn(go);

        // A second knockback lands before the first one ends.
        player.IsFreezeMove = true;
        player.IsFreezeMove = true;
        player.IsFreezeMove = false;
        Assert.True(player.IsFreezeMove);
        player.IsFreezeMove = false;

        Assert.False(player.IsFreezeMove);
        manager.StopHost();
        Object.Destroy(go);
        Object.Destroy(manager.gameObject);
        EngineDriver.Frame();
    }

    [Fact]
    public void ABatteryTheFilledMachineRefusesStaysOnTheGround()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        var energy = Resources.Load<GameObject>("Item_LightningEnergy"); // the prefab its row names
        energy.SetActive(false);
        var item = energy.AddComponent<Item>();
        (item.id, item.itemSpriteTransform) = ("Item_LightningEnergy", energy.transform);
        energy.AddComponent<NetworkIdentity>();
        var machine = new GameObject("BatteryMachine", typeof(NetworkIdentity));
        machine.SetActive(false);
        // The machine stands at (5, 0), and the battery is spawned on that same spot.
        machine.transform.position = new Vector3(5, 0, 0);
        var detector = machine.AddComponent<CircleDetector>();
        detector.FilterById.Value = true;
        var collector = machine.AddComponent<BatteryCollector>();
        PlayerHost.Serialized(collector, "circleDetector", detector);
        machine.SetActive(true);
        NetworkServer.Spawn(machine);
        EngineDriver.Frame();
        try
        {
            // The session asks for 2 batteries, and `SetAmount(2)` fills it, so the machine has no
            // room for another.
            collector.StartSession(2);
            collector.SetAmount(2); // carried over in full
            var battery = Database.Search<Data.Items.Item>("Item_LightningEnergy").Spawn(new Vector2(5, 0));
            EngineDriver.Run(2);

            // Unity's object truth test is false once an object is destroyed, so this shows the
            // battery was not taken. The amount staying at 2 shows it was not counted either.
            Assert.True(battery);
            Assert.Equal(2, collector.GetAmount());
        }
        finally
        {
            foreach (var o in new Object[] { energy, machine }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }

    [Fact]
    public void AVaultThePlayerCarriesDoesNotWalkTowardOreLyingNearby()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        var ore = Resources.Load<GameObject>("Item_OreItem"); // the prefabs their rows name
        ore.SetActive(false);
        var item = ore.AddComponent<Item>();
        (item.id, item.itemSpriteTransform) = ("Item_OreItem", ore.transform);
        ore.AddComponent<NetworkIdentity>();
        var piggy = Resources.Load<GameObject>("Item_PiggyBank");
        piggy.SetActive(false);
        piggy.AddComponent<NetworkIdentity>();
        var sprite = new GameObject("Sprite", typeof(SpriteRenderer));
        sprite.transform.SetParent(piggy.transform, false);
        (item = piggy.AddComponent<Item>()).id = "Item_PiggyBank";
        item.itemSpriteTransform = sprite.transform;
        var detector = piggy.AddComponent<CircleDetector>();
        detector.FilterById.Value = true;
        PlayerHost.Serialized(piggy.AddComponent<ItemDetector.OreCollector>(), "circleDetector", detector);
        var vault = piggy.AddComponent<Vault>();
        // The auto-property backing fields are written by name. The vault starts empty with room
        // for 10.
        PlayerHost.Serialized(vault, "<ResourceAmount>k__BackingField", new Scripts.Util.Observable<int>(0));
        PlayerHost.Serialized(vault, "<MaxResourceAmount>k__BackingField", new Scripts.Util.Observable<int>(10));
        PlayerHost.Serialized(vault, "highlightSprite", sprite.GetComponent<SpriteRenderer>());
        vault.ribonSprite = sprite.GetComponent<SpriteRenderer>();
        // The follow behaviour gets its animator through its private field. The test later reads
        // the animator's "Velocity" to tell whether the vault moved.
        PlayerHost.Serialized(piggy.AddComponent<VaultFollowOwner>(), "animator", piggy.AddComponent<Animator>());
        piggy.AddComponent<VaultCollectOre>();
        piggy.AddComponent<_02.Scripts.Entity.Item.VaultItem>();
        Controls.Instance.Player.Enable();
        var player = PlayerManager.LocalPlayer;
        // The vault spawns 0.3 to the player's right, within reach of the E press that picks it
        // up.
        var spawned = Database.Search<Data.Items.Item>("Item_PiggyBank").Spawn(player.CenterPos + new Vector2(0.3f, 0)).GetComponent<Vault>();
        try
        {
            EngineDriver.Frame();
            spawned.SetOwner(player);
            PlayerTests.Press("e", 30); // takes it up
            Assert.True(spawned.Item.IsHeld);
            // The ore lies 0.5 to the right of the player, close to the held vault.
            Database.Search<Data.Items.Item>("Item_OreItem").Spawn(player.CenterPos + new Vector2(0.5f, 0));
            EngineDriver.Run(30);

            Assert.True(spawned.Item.IsHeld);
            Assert.Equal(0f, spawned.GetComponent<Animator>().GetFloat("Velocity")); // it does not step toward the ore in the hands
        }
        finally
        {
            Controls.Instance.Player.Disable();
            foreach (var o in new Object[] { ore, piggy, spawned.gameObject }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }

    [Fact]
    public void ACancelledSharedSessionIsNotTakenUpByTheNextCollectorOfItsId()
    {
        var network = new GameObject("network").AddComponent<NetworkManager>();
        network.StartHost();
        var slots = new ItemDetector.ItemCollector[2]; // two slots of one altar, sharing a session
        for (var i = 0; i < slots.Length; i++)
        {
            var go = new GameObject("Slot" + i, typeof(NetworkIdentity));
            // The slots stay inactive until their detector and shared id are set. Slot 1 is
            // activated only after the cancel, to show what a slot joining the shared session late
            // takes over.
            go.SetActive(false);
            slots[i] = go.AddComponent<ItemDetector.ItemCollector>();
            PlayerHost.Serialized(slots[i], "circleDetector", go.AddComponent<CircleDetector>());
            PlayerHost.Serialized(slots[i], "sharedId", "CancelledAltar");
        }
        slots[0].gameObject.SetActive(true);
        NetworkServer.Spawn(slots[0].gameObject);
        // The session asks for 3 ore and is shared under "CancelledAltar".
        slots[0].StartSession(new[] { new ItemStack { Id = "Item_OreItem", Amount = 3 } });

        slots[0].CancelSession();
        slots[1].gameObject.SetActive(true);

        // After the cancel, the late slot is not available and its detector carries no id filter.
        Assert.False(slots[1].IsAvailable);
        Assert.Empty(slots[1].Detector.Id.Value);
        network.StopHost();
        foreach (var o in new Object[] { slots[0].gameObject, slots[1].gameObject, network.gameObject }) Object.Destroy(o);
        EngineDriver.Frame();
    }

    [Fact]
    public void AnEffectFollowingATargetThatIsDestroyedGoesBackToThePool()
    {
        var manager = new GameObject("Managers").AddComponent<EffectManager>();
        // A `ParticleSystem` effect with no timer can only end when something else releases it,
        // here the loss of its follow target.
        var prefab = new GameObject("AuraEffect", typeof(ParticleSystem)); // a looping effect, which no timer ends
        prefab.SetActive(false);
        prefab.AddComponent<Effect>();
        var target = new GameObject("Target");
        var effect = manager.CreateEffect(prefab, Vector3.zero, Quaternion.identity, followTarget: target);
        EngineDriver.Frame();

        Object.Destroy(target);
        // Two frames after the target is destroyed, the effect must be back in the pool rather
        // than destroyed or left running.
        EngineDriver.Run(2);

        Assert.True(PoolManager.IsPooled(effect));
        foreach (var o in new Object[] { manager.gameObject, prefab, effect.gameObject }) Object.Destroy(o);
        EngineDriver.Frame();
    }

    [Fact]
    public void TheBossPathfinderGoesRoundAnObstaclesCostlyRimRatherThanThroughIt()
    {
        var rim = new GameObject[5]; // a column of small obstacles, whose inflated rims make a costly wall from y -2.25 to 2.25
        for (var i = 0; i < rim.Length; i++)
        {
            rim[i] = new GameObject("Obstacle" + i);
            // The obstacles stand at y = -2, -1, 0, 1 and 2 on the line x = 0.
            rim[i].transform.position = new Vector3(0, i - 2, 0);
            rim[i].AddComponent<Obstacle>().Radius = 0.1f;
        }
        var pathfinder = new GameObject("GridPathfinder").AddComponent<GridPathfinder>(); // as BossAStarChase makes it
        EngineDriver.Frame();

        // Start and end sit at y 0.25, slightly above the wall's middle. The route over the top
        // end is therefore the shorter way round, and the first assertion expects it.
        var search = pathfinder.FindPathAsync(new Vector2(-1.75f, 0.25f), new Vector2(1.75f, 0.25f));
        // The async search is driven by frames, so the loop pumps up to 100 frames while the task
        // is still pending.
        for (var i = 0; i < 100 && search.Status == Cysharp.Threading.Tasks.UniTaskStatus.Pending; i++) EngineDriver.Frame();

        var path = search.GetAwaiter().GetResult();
        Assert.Contains(path, p => p.y > 2.5f); // over the wall's end
        // No path point may fall inside the box |x| < 0.5, |y| < 2.5, which covers the wall and
        // its costly rim.
        Assert.DoesNotContain(path, p => Mathf.Abs(p.x) < 0.5f && Mathf.Abs(p.y) < 2.5f);
        foreach (var o in rim) Object.Destroy(o);
        Object.Destroy(pathfinder.gameObject);
        EngineDriver.Frame();
    }

    [Fact]
    public void TheNightsProgressRunsDownWhileTheNightClipTurnsTheDayToNight()
    {
        var network = new GameObject("network").AddComponent<NetworkManager>();
        network.StartHost();
        var light = new GameObject("GlobalLight", typeof(UnityEngine.Rendering.Universal.Light2D)).AddComponent<LightController>();
        var scene = new GameObject("DayCycle", typeof(NetworkIdentity));
        scene.SetActive(false);
        var day = scene.AddComponent<DayCycleManager>();
        // While paused, the day does not advance on its own, so only `SkipCycle` moves it toward
        // night.
        day.IsPaused = true; // the day holds still until the clip ends it
        PlayerHost.Serialized(day, "globalLight", light);
        // The array is the manager's own, so storing the changed elements back into it changes the
        // manager's cycles.
        var cycles = (DayCycle[])typeof(DayCycleManager).GetField("dayCycles", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(day);
        for (var i = 0; i < cycles.Length; i++) // the day's and the night's light, as the scene sets them
        {
            // Each element is written through an object and then stored back. The reflective
            // writes are kept whether `DayCycle` is a struct or a class.
            object cycle = cycles[i];
            PlayerHost.Serialized(cycle, "<Color>k__BackingField", new Gradient());
            PlayerHost.Serialized(cycle, "<Intensity>k__BackingField", AnimationCurve.Constant(0, 1, 1));
            cycles[i] = (DayCycle)cycle;
        }
        scene.SetActive(true);
        NetworkServer.Spawn(scene);
        EngineDriver.Frame();

        // `SkipCycle` is started without being awaited, and the frames below drive it forward.
        Cysharp.Threading.Tasks.UniTaskExtensions.Forget(day.SkipCycle()); // as the night clip does
        EngineDriver.Run(30); // half the change

        Assert.True(day.IsChangingState);
        // Midway through the change the night's progress lies between 0.2 and 0.8, not at either
        // end.
        Assert.InRange(day.NightNormalizedTime, 0.2f, 0.8f);
        // Sixty more frames complete the change, and the cycle reports Night.
        EngineDriver.Run(60);
        Assert.Equal(DayCycleType.Night, day.DayCycleType);
        network.StopHost();
        foreach (var o in new Object[] { scene, light.gameObject, network.gameObject }) Object.Destroy(o);
        EngineDriver.Frame();
    }
}

/// <summary>
/// Covers the UI event broadcaster on a spawned network object, run on a host.
/// </summary>
public class BroadcastTests
{
    [Fact]
    public void ABroadcastRunsTheSendersHandlersOnceAndSkipsItsConnection()
    {
        var network = new GameObject("network").AddComponent<NetworkManager>();
        network.StartHost();
        var go = new GameObject("broadcaster", typeof(NetworkIdentity));
        var broadcaster = go.AddComponent<UIEventBroadCaster>();
        NetworkServer.Spawn(go);
        int calls = 0;
        // Registers a counting handler for the "open" event.
        broadcaster.On("open", () => calls++);

        // The count is checked with no frame run. Exactly one call means the sender's handler ran
        // once, and no second call came back through the host's own connection.
        broadcaster.BroadcastToOthers("open");

        Assert.Equal(1, calls);
        network.StopHost();
        Object.Destroy(go);
        Object.Destroy(network.gameObject);
        EngineDriver.Frame();
    }
}
