/*
 * Drives game features end to end on a host. Most tests start a host from a player prefab and
 * build the scene objects a feature needs while they are inactive. They fill private serialized
 * fields by name through PlayerHost.Serialized, then activate and spawn the objects and advance
 * the frame loop with EngineDriver before asserting. Each test undoes its setup in a finally
 * block: it destroys what it built and, where a component hooked PlayerManager's static
 * local-player event, unhooks it. Each test that started a host stops it, because the assembly
 * runs the tests one at a time in one shared world.
 */
using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>Jobs of a run as the game runs them on a host.</summary>
public class RunTests
{
    /// <summary>
    /// PlayerHost.Start runs before the scene object exists, so the WaveManager cannot wait for the
    /// player to become ready; on its own start it must pick up the first timeline in waveData and
    /// its wave.
    /// </summary>
    [Fact]
    public void TheWaveManagerStartsTheDaysWaveThoughTheHostsPlayerWasReadyBeforeItStarted()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab); // as on entering the game scene, the player is ready before the scene's objects start
        var scene = new GameObject("Waves", typeof(NetworkIdentity), typeof(PlayableDirector));
        // The object stays inactive until every field is filled in, so none of its components'
        // start-up code runs on empty serialized fields.
        scene.SetActive(false);
        scene.AddComponent<DayCycleManager>().IsPaused = true; // the day holds still
        var day = ScriptableObject.CreateInstance<TimelineAsset>();
        day.CreateTrack<Wave.Day.DayTrack>(); // the wave "None"
        var waves = scene.AddComponent<WaveManager>();
        // waveData holds a one-element array with the day's timeline, so the director is expected
        // to play that exact asset, and the wave info to describe its single DayTrack.
        PlayerHost.Serialized(waves, "waveData", new[] { day });
        scene.SetActive(true);
        NetworkServer.Spawn(scene);
        EngineDriver.Run(2); // it starts
        try
        {
            // Same checks identity, not equality: the director must play the very timeline set at
            // 47.
            Assert.Same(day, waves.PlayableDirector.playableAsset);
            Assert.Equal("None", waves.CurrentWaveInfo.Data.Id);
        }
        finally
        {
            // A delegate built for the same target and method compares equal to the one
            // WaveManager added for its private InitializeEvents, so this unhooks it. Without
            // this, the static event would keep calling into a destroyed component in later tests.
            PlayerManager.OnLocalPlayerInitialized -= (Action)Delegate.CreateDelegate(typeof(Action), waves, "InitializeEvents");
            Object.Destroy(scene);
            PlayerHost.Stop(network, prefab);
        }
    }

    /// <summary>
    /// The ore only counts once a player has held it. The altar's Upgrader pays its first level's
    /// cost from that ore, and the badge holder's levels rise to show it.
    /// </summary>
    [Fact]
    public void AnOreThePlayerPicksUpAndThrowsIntoTheAltarPaysItsCostAndGainsABadgeLevel()
    {
        var badge = new GameObject("Badge", typeof(NetworkIdentity)); // the badge holder's prefab of a badge
        badge.SetActive(false);
        var badges = new GameObject("Badges", typeof(NetworkIdentity), typeof(CanvasGroup)); // the scene's badge holder and its choice panel
        badges.SetActive(false);
        // BadgeHolder needs a badge prefab to create the badge whose Level and InternalLevel are
        // checked at the end; the prefab is destroyed in finally.
        PlayerHost.Serialized(badges.AddComponent<BadgeHolder>(), "badgePrefab", badge.AddComponent<Traits.BadgeInitializer>());
        var choices = badges.AddComponent<UpgradeUI>();
        var panel = new GameObject("Canvas", typeof(Canvas));
        panel.transform.SetParent(badges.transform);
        PlayerHost.Serialized(choices, "canvas", panel.GetComponent<Canvas>());
        PlayerHost.Serialized(choices, "canvasGroup", badges.GetComponent<CanvasGroup>());
        // An empty selectables array gives the upgrade panel no choices to build.
        PlayerHost.Serialized(choices, "selectables", new UpgradeElementUI[0]);
        badges.SetActive(true);
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        // The player's action map is on only for this test and is turned off again in finally.
        Controls.Instance.Player.Enable();
        var canvas = new GameObject("DisplayText", typeof(DisplayTextCanvas)); // the scene's text canvas shows the ore paid
        NetworkServer.Spawn(canvas);
        // The loaded prefab is set up, inactive, with the Item, NetworkIdentity and ground pickup
        // components the spawned ore needs; it is destroyed in finally with the other objects.
        var ore = Resources.Load<GameObject>("Item_OreItem"); // the prefab its row names
        ore.SetActive(false);
        var item = ore.AddComponent<Item>();
        (item.id, item.itemSpriteTransform) = ("Item_OreItem", new GameObject("Sprite").transform);
        item.itemSpriteTransform.SetParent(ore.transform, false);
        ore.AddComponent<NetworkIdentity>();
        ore.AddComponent<GroundAddResourceItem>();
        var altar = Resources.Load<GameObject>("Item_Upgrader"); // and the altar's, with its ore collector and camp
        altar.SetActive(false);
        altar.AddComponent<NetworkIdentity>();
        var altarItem = altar.AddComponent<Item>();
        (altarItem.id, altarItem.itemSpriteTransform) = ("Item_Upgrader", altar.transform);
        var detector = altar.AddComponent<CircleDetector>();
        // The detector filters by id and feeds the OreCollector. The Upgrader at 102 reads that
        // collector, so ore must reach this detector to be paid.
        detector.FilterById.Value = true;
        var collector = altar.AddComponent<ItemDetector.OreCollector>();
        PlayerHost.Serialized(collector, "circleDetector", detector);
        // With ignoreWithoutPreviousHolder set, the ore is picked up and thrown rather than
        // dropped, so the collector has a holder to record as LastCollectedPlayer.
        PlayerHost.Serialized(collector, "ignoreWithoutPreviousHolder", true);
        var upgrader = altar.AddComponent<Upgrader>();
        PlayerHost.Serialized(upgrader, "itemCollector", collector);
        PlayerHost.Serialized(upgrader, "renderTransform", altar.transform);
        // Camp and Cost are children of the altar. Cost carries a RectTransform for the cost
        // display, and its one pose entry at 108 is (0, 0).
        var (camp, cost) = (new GameObject("Camp"), new GameObject("Cost", typeof(RectTransform)));
        foreach (var part in new[] { camp, cost }) part.transform.SetParent(altar.transform);
        PlayerHost.Serialized(upgrader, "campObjects", new[] { camp });
        PlayerHost.Serialized(upgrader, "requireMaterialUI", cost.GetComponent<RectTransform>());
        PlayerHost.Serialized(upgrader, "requireMaterialUIPoses", new Vector2[1]);
        // The database row spawns its own instance at (3, 0), and the test works with that
        // instance's Upgrader, not the prefab's.
        var spawned = CyvaVan.Data.Database.Search<Data.Items.Item>("Item_Upgrader").Spawn(new Vector2(3, 0)).GetComponent<Upgrader>(); // it asks its first level's cost
        var player = PlayerManager.LocalPlayer;
        // The ore lands 0.3 units along x from the player's centre.
        CyvaVan.Data.Database.Search<Data.Items.Item>("Item_OreItem").Spawn(player.CenterPos + new Vector2(0.3f, 0));
        try
        {
            // One frame lets the spawned altar and ore start before the pick-up and throw are
            // driven.
            EngineDriver.Frame();
            PlayerTests.PickUpAndThrow(spawned.transform.position);

            Assert.Same(player, spawned.ItemCollector.LastCollectedPlayer);
            // One ore paid for the first level takes both the shown and the internal badge level
            // from 0 to 1.
            Assert.Equal((1, 1), (BadgeHolder.Instance.Level, BadgeHolder.Instance.InternalLevel));
        }
        finally
        {
            // The pointer is put back at zero so the position left by the throw does not carry
            // into later tests.
            Mouse.current.position.SetValue(Vector2.zero);
            Controls.Instance.Player.Disable();
            // Both the prefabs changed at 84 and 91 and the spawned altar are destroyed.
            foreach (var o in new Object[] { canvas, ore, altar, spawned.gameObject, badges, badge }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }

    /// <summary>
    /// The trial is built before the floor changes. Only floors moved after that count toward its
    /// goal of three.
    /// </summary>
    [Fact]
    public void AMoveFloorTrialCountsOnlyTheFloorsMovedAfterItIsTaken()
    {
        var underworld = new GameObject("Underworld", typeof(NetworkIdentity)).AddComponent<Floor.Underworld>();
        var trial = new Badges.Trial.OvercomeConditions.MoveFloor(null, new[] { 3f }); // three floors to move
        try
        {
            underworld.SetFloor(1); // one floor moved

            // One floor of three gives 1/3, about 0.333, compared to three decimal places.
            Assert.Equal(1f / 3f, trial.MissionProgress.Value, 3);
        }
        finally
        {
            // Disposing the trial ends its tracking of the floor. The frame after Destroy lets the
            // underworld's removal take effect before the next test.
            trial.Dispose();
            Object.Destroy(underworld.gameObject);
            EngineDriver.Frame();
        }
    }

    /// <summary>
    /// Nine rooms are entered one floor at a time, and each is resolved many times to sample its
    /// doors. The test then checks where each drawn door leads.
    /// </summary>
    [Fact]
    public void EachDoorAnUnderworldRoomDrawsLeadsToARoomTheHellDoorOnlyOnceItsGateOpensAndTheEndingFromABossRoom()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        var spawner = new GameObject("ItemSpawner", typeof(NetworkIdentity), typeof(Floor.UnderworldItemSpawner));
        spawner.SetActive(false);
        var scene = new GameObject("Underworld", typeof(NetworkIdentity));
        scene.SetActive(false);
        // The badge holder has a prefab but no badge was taken, so no trial can hold the Hell door
        // back.
        var badge = new GameObject("Badge", typeof(NetworkIdentity), typeof(Traits.BadgeInitializer)); // the scene's badge holder, no badge taken
        badge.SetActive(false);
        PlayerHost.Serialized(scene.AddComponent<BadgeHolder>(), "badgePrefab", badge.GetComponent<Traits.BadgeInitializer>());
        // The underworld creates its item spawner from this prefab. The spawner instance in the
        // scene is found and destroyed in finally.
        PlayerHost.Serialized(scene.AddComponent<Floor.Underworld>(), "underworldItemSpawnerPrefab", spawner.GetComponent<Floor.UnderworldItemSpawner>());
        scene.SetActive(true);
        NetworkServer.Spawn(scene);
        var underworld = Floor.Underworld.Instance;
        // Entering with no spawn data places no items.
        underworld.Initialize(Array.Empty<BaseItemSpawner.SpawnData>());
        EngineDriver.Frame(); // the Hell gate's countdown (2 to 4 floors) starts
        // Each door row's addressable prefab gets a NetworkIdentity and an UnderworldDoor carrying
        // the row's id, so each spawned door reports which door it is. The prefabs are destroyed
        // again at 210.
        foreach (var door in CyvaVan.Data.Database.GetAll<Data.Underworld.Door>()) // each door's prefab
        {
            var go = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(door.Prefab.Path).WaitForCompletion();
            go.SetActive(false);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<UnderworldDoor>().doorId = door.Id;
        }
        var drawn = new System.Collections.Generic.List<string>();
        // The gate countdown is drawn as well, so this seed fixes the floor on which Door_Hell
        // first appears; the checks at 203 and 204 rely on it.
        UnityEngine.Random.InitState(26); // the same draws each run
        try
        {
            // Rooms are entered in this order, one per floor. The k-th room is on floor k, so
            // Room_Camp is on floor 1 and Room_Bomber, last, is on floor 9.
            foreach (var room in new[] { "Room_Camp", "Room_Haven", "Room_Haven_Boxes", "Room_Haven_VendingMachine", "Room_Hell", "Room_Hell_Bomb", "Room_Hell_Cloud", "Room_Camp", "Room_Bomber" })
            {
                var map = new GameObject(room, typeof(BoxCollider2D)); // the room's map prefab, entered
                map.SetActive(false);
                var slots = map.AddComponent<Floor.UnderworldDoorSlot>();
                // There are two presets, one with one slot and one with two, and every slot is the
                // map's own transform.
                slots.doorSlots = new[] { new Floor.UnderworldDoorSlots { slots = new[] { map.transform } }, new Floor.UnderworldDoorSlots { slots = new[] { map.transform, map.transform } } }; // up to two doors a preset
                var underworldMap = map.AddComponent<Floor.UnderworldMap>();
                (underworldMap.mapId, underworldMap.worldBound, underworldMap.cameraBound) = (room, map.GetComponent<BoxCollider2D>(), map.GetComponent<BoxCollider2D>());
                PlayerHost.Serialized(underworldMap, "doorSlots", slots);
                map.SetActive(true);
                underworld.ChangeMap(underworldMap); // a floor down, a floor off the countdown
                // After each Resolve, the doors it placed are recorded and destroyed, so the next
                // Resolve starts with none.
                for (var i = 0; i < 20; i++)
                {
                    underworldMap.Resolve(); // its doors come
                    foreach (var door in underworld.DoorItemEvents.ToArray())
                    {
                        // Each record reads "floor room door next-room". A door with no next map
                        // leaves the last part empty and fails the pattern at 202.
                        drawn.Add($"{underworld.CurrentFloor.CurrentValue} {room} {door.doorId} {door.NextMap?.Id}");
                        Object.Destroy(door.gameObject);
                    }
                }
                Object.Destroy(map);
                EngineDriver.Frame();
            }

            // 9 rooms × 20 resolves × 2 doors = 360, so every Resolve must place exactly two
            // doors.
            Assert.Equal(9 * 20 * 2, drawn.Count);
            Assert.All(drawn, d => Assert.Matches(@"^\d+ \S+ \S+ Room_\S+$", d)); // a room past each door
            Assert.DoesNotContain(drawn, d => d.StartsWith("1 ") && d.Contains("Door_Hell")); // floors still to count down
            Assert.Contains(drawn, d => d.StartsWith("8 ") && d.Contains("Door_Hell")); // none left, and no trial to finish
            Assert.Contains("9 Room_Bomber Door_Ending Room_Ending", drawn);
            // Every Door_Ending record must come from floor 9's Room_Bomber.
            Assert.All(drawn.Where(d => d.Contains("Door_Ending")), d => Assert.StartsWith("9 Room_Bomber", d)); // only the boss room's
        }
        finally
        {
            foreach (var door in CyvaVan.Data.Database.GetAll<Data.Underworld.Door>())
                Object.Destroy(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(door.Prefab.Path).WaitForCompletion());
            // Besides the scene, the spawner prefab and the badge prefab, the spawner instance
            // that FindFirstObjectByType finds is destroyed.
            foreach (var o in new Object[] { scene, spawner, badge, Object.FindFirstObjectByType<Floor.UnderworldItemSpawner>() }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }

    /// <summary>
    /// The camp's ore collector stays closed until a mate's trait reaches the level where it
    /// evolves. It then opens at the overworld's base price.
    /// </summary>
    [Fact]
    public void TheCampOpensCollectionAtItsPriceWhenAMatesTraitIsRaisedToItsEvolvableLevel()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        var mate = PlayerHost.Join(network, 1); // the camp upgrades the traits of the players besides the king
        var traitPrefab = new GameObject("TraitInitializer");
        traitPrefab.SetActive(false);
        var scene = new GameObject("Camp", typeof(NetworkIdentity), typeof(PlayableDirector)); // the overworld's, with the camp off the players
        scene.SetActive(false);
        // The scene sits at x = 5.
        scene.transform.position = new Vector3(5, 0, 0);
        PlayerHost.Serialized(scene.AddComponent<Traits.TraitManager>(), "traitPrefab", traitPrefab.AddComponent<Traits.TraitInitializer>());
        scene.AddComponent<DayCycleManager>().IsPaused = true;
        // The underworld is present but never initialized, so the camp prices as in the overworld.
        scene.AddComponent<Floor.Underworld>(); // not entered
        var day = ScriptableObject.CreateInstance<TimelineAsset>();
        day.CreateTrack<Wave.Day.DayTrack>();
        var waves = scene.AddComponent<WaveManager>();
        PlayerHost.Serialized(waves, "waveData", new[] { day });
        var detector = scene.AddComponent<CircleDetector>();
        detector.FilterById.Value = true;
        var collector = scene.AddComponent<ItemDetector.OreCollector>();
        PlayerHost.Serialized(collector, "circleDetector", detector);
        PlayerHost.Serialized(scene.AddComponent<UpgradeCamp>(), "collector", collector);
        scene.SetActive(true);
        NetworkServer.Spawn(scene);
        EngineDriver.Run(2);
        // Each call adds a fresh permanent Acceleration trait to the mate and runs one frame.
        Traits.Trait Pick() => PickAcceleration(mate, Traits.TraitType.Permanent); // the mate picks the trait, as the trait selection gives it
        try
        {
            var trait = Pick();
            Assert.False(collector.IsAvailable);
            // The second copy of the same permanent trait raises the one already held, which is
            // why the trait from the first pick is checked at level 1.
            Pick(); // again: it rises to level 1, where it evolves
            Assert.Equal(1, trait.Level.Value);
            Assert.True(collector.IsAvailable);
            Assert.Equal(3, collector.NeededAmount); // the overworld's base price
        }
        finally
        {
            // This unhooks the WaveManager's InitializeEvents, as at 58.
            PlayerManager.OnLocalPlayerInitialized -= (Action)Delegate.CreateDelegate(typeof(Action), waves, "InitializeEvents");
            foreach (var o in new Object[] { scene, traitPrefab }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }

    /// <summary>Gives the player an Acceleration trait of the type, as the trait selection does, and lets a frame pass.</summary>
    private static Traits.Trait PickAcceleration(Player player, Traits.TraitType type)
    {
        // The trait is built from the database row. Its type is set before AddTrait because the
        // holder keeps traits in groups indexed by type, as read at 283.
        var trait = Traits.TraitManager.CreateTrait(CyvaVan.Data.Database.Search<Data.Traits.Trait>("Trait_Acceleration"));
        trait.TraitType = type;
        player.TraitHolder.AddTrait(trait);
        // One frame lets the holder react to the new trait before the caller checks it.
        EngineDriver.Frame();
        return trait;
    }

    /// <summary>
    /// Unlike a permanent trait, a second temporary copy is held as a separate trait. The group
    /// keeps the id until both copies are removed.
    /// </summary>
    [Fact]
    public void ATemporaryTraitHeldTwiceStaysHeldTillBothAreRemoved()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        // TraitScene returns the scene and the trait prefab, and both are destroyed in finally.
        var (scene, traitPrefab) = PlayerHost.TraitScene();
        EngineDriver.Run(2);
        var player = NetworkClient.localPlayer.GetComponent<Player>();
        Traits.Trait Pick() => PickAcceleration(player, Traits.TraitType.Temporary); // a temporary trait, which the player may hold more than once
        try
        {
            var (first, second) = (Pick(), Pick());
            var group = player.TraitHolder.TraitGroups[(int)Traits.TraitType.Temporary];
            player.TraitHolder.RemoveTrait(first);
            EngineDriver.Frame();
            // After the first copy is removed, only the second stays in the group, and the id
            // still counts as held.
            Assert.Equal(new[] { second }, group.Traits);
            Assert.True(group.IsExist("Trait_Acceleration"));
            player.TraitHolder.RemoveTrait(second); // the one left goes too
            EngineDriver.Frame();
            Assert.Empty(group.Traits);
            Assert.False(group.IsExist("Trait_Acceleration"));
        }
        finally
        {
            foreach (var o in new Object[] { scene, traitPrefab }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }

    /// <summary>
    /// In the underworld, the camp's collector stays closed both at start and after a floor change,
    /// since no mate's trait can be raised.
    /// </summary>
    [Fact]
    public void TheUnderworldCampOpensNoCollectionWhileNoMatesTraitCanBeRaised()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        PlayerHost.Join(network, 1); // a mate whose traits the camp would upgrade, none of them raisable
        var spawner = new GameObject("ItemSpawner", typeof(NetworkIdentity), typeof(Floor.UnderworldItemSpawner));
        spawner.SetActive(false);
        var world = new GameObject("Underworld", typeof(NetworkIdentity));
        world.SetActive(false);
        PlayerHost.Serialized(world.AddComponent<Floor.Underworld>(), "underworldItemSpawnerPrefab", spawner.GetComponent<Floor.UnderworldItemSpawner>());
        world.SetActive(true);
        NetworkServer.Spawn(world);
        var underworld = Floor.Underworld.Instance;
        // The underworld is entered before the camp object spawns, so the camp starts inside it.
        underworld.Initialize(Array.Empty<BaseItemSpawner.SpawnData>()); // entered before the camp starts
        var scene = new GameObject("Camp", typeof(NetworkIdentity)); // the underworld's camp
        scene.SetActive(false);
        var detector = scene.AddComponent<CircleDetector>();
        detector.FilterById.Value = true;
        var collector = scene.AddComponent<ItemDetector.OreCollector>();
        PlayerHost.Serialized(collector, "circleDetector", detector);
        PlayerHost.Serialized(scene.AddComponent<UpgradeCamp>(), "collector", collector);
        scene.SetActive(true);
        NetworkServer.Spawn(scene);
        EngineDriver.Run(2);
        try
        {
            Assert.False(collector.IsAvailable);
            // The collector is checked again after a floor change and one frame, in case opening
            // is re-evaluated on the change.
            underworld.SetFloor(2); // a floor change
            EngineDriver.Frame();
            Assert.False(collector.IsAvailable);
        }
        finally
        {
            foreach (var o in new Object[] { scene, world, spawner, Object.FindFirstObjectByType<Floor.UnderworldItemSpawner>() }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }

    /// <summary>
    /// Trees are removed on the stage that starts at wave 2. Setting wave 3 again selects that same
    /// stage, and its grass must stay hidden.
    /// </summary>
    [Fact]
    public void GrassTheTreesWereRemovedFromStaysOffWhenTheWaveIsSetAgainOnTheSameStage()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        // MapManager and its MapContainer make the normal area the current map.
        var maps = new GameObject("Maps", typeof(MapContainer)).AddComponent<MapManager>(); // the normal area is current
        var light = new GameObject("GlobalLight", typeof(UnityEngine.Rendering.Universal.Light2D)).AddComponent<LightController>();
        var scene = new GameObject("Stages", typeof(NetworkIdentity), typeof(Map));
        scene.SetActive(false);
        var day = scene.AddComponent<DayCycleManager>();
        day.IsPaused = true;
        PlayerHost.Serialized(day, "globalLight", light);
        // Reflection reads DayCycleManager's private dayCycles array.
        var cycles = (DayCycle[])typeof(DayCycleManager).GetField("dayCycles", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(day);
        for (var i = 0; i < cycles.Length; i++) // the day's and the night's light, as the scene sets them
        {
            // Each element is copied into an object, its backing fields are set there, and the
            // object is cast back into the slot. This way the changes reach the array whether
            // DayCycle is a value type or a class.
            object cycle = cycles[i];
            PlayerHost.Serialized(cycle, "<Color>k__BackingField", new Gradient());
            // The intensity is a constant 1 across 0 to 1.
            PlayerHost.Serialized(cycle, "<Intensity>k__BackingField", AnimationCurve.Constant(0, 1, 1));
            cycles[i] = (DayCycle)cycle;
        }
        GameObject Part(string name)
        {
            var part = new GameObject(name);
            part.SetActive(false);
            part.transform.SetParent(scene.transform);
            return part;
        }
        // Each stage's prefab and grass are inactive children of the scene. The stages start at
        // waves 0 and 2, so wave 3 still falls on the second one.
        StageData Stage(int wave) => new() { stageWave = wave, stagePrefab = Part("Stage" + wave), grassObject = Part("Grass" + wave), nightColor = new Gradient() };
        var stages = new System.Collections.Generic.List<StageData> { Stage(0), Stage(2) };
        PlayerHost.Serialized(scene.AddComponent<StageController>(), "_stageDatas", stages);
        scene.SetActive(true);
        NetworkServer.Spawn(scene);
        EngineDriver.Run(2);
        void SetWave(int wave) // as coming back to the normal area does
        {
            // SetWave returns a UniTask that is started without being awaited. The 90 frames give
            // it time to finish.
            Cysharp.Threading.Tasks.UniTaskExtensions.Forget(day.SetWave(wave, DayCycleType.Night));
            EngineDriver.Run(90);
        }
        try
        {
            SetWave(2);
            Assert.True(stages[1].stagePrefab.activeSelf);
            NetworkSingleton<StageController>.Instance.RemoveTrees(); // as a boss clears the stage's trees

            SetWave(3);

            Assert.False(stages[1].grassObject.activeSelf);
            // The day count follows the last wave set, 3.
            Assert.Equal(3, day.DayCount);
        }
        finally
        {
            foreach (var o in new Object[] { scene, maps.gameObject, light.gameObject }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }

    /// <summary>
    /// When an elite spawns, its warning banner shows the localized warning title and fades in
    /// fully.
    /// </summary>
    [Fact]
    public void AnEliteThatSpawnsShowsItsWarningWithItsTitle()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        var hud = new GameObject("HUD", typeof(NetworkIdentity), typeof(PlayableDirector), typeof(CanvasGroup)); // the day and the elite warning banner
        hud.SetActive(false);
        hud.AddComponent<DayCycleManager>().IsPaused = true;
        var banner = new GameObject("Banner", typeof(RectTransform), typeof(CanvasGroup));
        banner.transform.SetParent(hud.transform);
        var warning = hud.AddComponent<EliteWarningUI>();
        PlayerHost.Serialized(warning, "backgroundObjectRectTransform", banner.GetComponent<RectTransform>());
        PlayerHost.Serialized(warning, "backgroundObjectCanvasGroup", banner.GetComponent<CanvasGroup>());
        foreach (var text in new[] { "bossText", "descText" })
            PlayerHost.Serialized(warning, text, new GameObject(text, typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>());
        foreach (var icon in new[] { "warningIcon1", "warningIcon2" })
        {
            var image = new GameObject(icon).AddComponent<UnityEngine.UI.Image>();
            // Each icon image gets its own new material.
            image.material = new Material((Shader)null);
            PlayerHost.Serialized(warning, icon, image);
        }
        hud.SetActive(true);
        NetworkServer.Spawn(hud);
        EngineDriver.Frame();
        var monster = BossesTests.LivingPrefab("Entity_HordeLeader_91");
        var row = CyvaVan.Data.Database.Search<Data.LivingEntity>("Entity_HordeLeader_91");
        // The monster comes from the pool at the origin. Its data is then replaced by a copy of
        // its row plus a warning title and description, which make it an elite.
        var elite = NetworkPoolManager.Get(monster.GetComponent<LivingEntity>(), Vector3.zero, Quaternion.identity);
        elite.Data = new Data.LivingEntity { Id = row.Id, Name = row.Name, EntityType = row.EntityType, TeamType = row.TeamType, Stats = row.Stats, WarningTitle = "Elite_Title", WarningDesc = "Elite_Desc" }; // an elite's row
        try
        {
            EngineDriver.Run(30); // the host's client starts it, and the banner fades in

            // bossText is private to WarningUI, so reflection reads it. The text must equal the
            // localized title, not the raw key.
            Assert.Equal(LanguageManager.Text("Elite_Title"), ((TMPro.TextMeshProUGUI)typeof(WarningUI).GetField("bossText", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(warning)).text);
            // An alpha of 1 means the fade-in has finished within the 30 frames.
            Assert.Equal(1f, banner.GetComponent<CanvasGroup>().alpha);
        }
        finally
        {
            // Reflection reads the event's backing delegate, and every handler whose target is the
            // warning UI is unhooked, whatever its method name.
            var started = (Action)typeof(PlayerManager).GetField("_onLocalPlayerInitialized", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            foreach (var handler in started.GetInvocationList().Where(h => h.Target == (object)warning)) PlayerManager.OnLocalPlayerInitialized -= (Action)handler;
            foreach (var o in new Object[] { elite.gameObject, monster, hud }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }

    /// <summary>
    /// The unique badge's wing keeps its set width of 300 at start. After a hover widens it, the
    /// wing narrows back to 300 once the pointer leaves.
    /// </summary>
    [Fact]
    public void AUniqueBadgesWingKeepsItsWidthAtStartAndNarrowsBackToItWhenThePointerLeaves()
    {
        // A closed DetailViewUI is put in the scene for the badge UI to find.
        var view = new GameObject("DetailView", typeof(CanvasGroup)).AddComponent<_02.Scripts.UI.DetailViewUI>(); // the scene's detail view, closed
        var badge = new GameObject("UniqueBadge");
        badge.SetActive(false);
        var wing = new GameObject("Wing", typeof(RectTransform)).GetComponent<RectTransform>();
        wing.transform.SetParent(badge.transform);
        wing.sizeDelta = new Vector2(300, 100);
        var ui = badge.AddComponent<_02.Scripts.UI.BadgeContainer.UniqueBadgeUI>();
        PlayerHost.Serialized(ui, "wing", wing);
        try
        {
            badge.SetActive(true);
            EngineDriver.Run(30);
            Assert.Equal(300f, wing.sizeDelta.x, 3);
            // The pointer events are sent with null event data.
            ui.OnPointerEnter(null); // hovered, it widens
            EngineDriver.Run(30);
            ui.OnPointerExit(null);
            EngineDriver.Run(30);
            // The width returns to exactly 300, to three decimal places, after 30 frames.
            Assert.Equal(300f, wing.sizeDelta.x, 3);
        }
        finally
        {
            foreach (var o in new Object[] { badge, view.gameObject }) Object.Destroy(o);
            EngineDriver.Frame();
        }
    }

    /// <summary>
    /// Each experience gain shows a popup copied from the original text. A popup that has hidden
    /// must be removed rather than reused or left behind.
    /// </summary>
    [Fact]
    public void AnExpPopupIsRemovedOnceItHidesAndTheNextGainShowsANewOne()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        var info = new GameObject("ExpAmount"); // the player info's exp popup and its original text
        info.SetActive(false);
        var text = new GameObject("ExpAmountText", typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
        // The original text is an inactive template, and it is the one element left at 488.
        text.SetActive(false);
        text.transform.SetParent(info.transform);
        PlayerHost.Serialized(info.AddComponent<UI.PlayerInfo.ExpAmount>(), "originalExpAmountText", text.AddComponent<UI.PlayerInfo.ExpAmountText>());
        info.SetActive(true);
        try
        {
            for (var i = 0; i < 3; i++) // gains farther apart than the popup's display time
            {
                PlayerManager.LocalPlayer.PlayerLevel.AddExp(1);
                // 240 frames pass after each of the three gains before the next one.
                EngineDriver.Run(240);
            }

            Assert.Single(info.GetComponentsInChildren<UI.PlayerInfo.ExpAmountText>(true)); // the original only
        }
        finally
        {
            Object.Destroy(info);
            PlayerHost.Stop(network, prefab);
        }
    }

    /// <summary>
    /// Setting -9 must put the minus sign before the digit in the texts shown.
    /// </summary>
    [Fact]
    public void ANegativeNumberShowsItsMinusSignBeforeItsDigits()
    {
        var ui = new GameObject("NumberText", typeof(CanvasGroup)); // the cinematic number text and its digit template
        ui.SetActive(false);
        var template = new GameObject("NumberTextHolder", typeof(Animator));
        template.transform.SetParent(ui.transform);
        var holder = template.AddComponent<NumberTextHolder>();
        PlayerHost.Serialized(holder, "_numberAnimator", template.GetComponent<Animator>());
        foreach (var field in new[] { "_prevNumberText", "_prevNumberText2", "_numberText", "_numberText2" })
        {
            var text = new GameObject(field, typeof(RectTransform)).AddComponent<TMPro.TextMeshProUGUI>();
            text.transform.SetParent(template.transform);
            PlayerHost.Serialized(holder, field, text);
        }
        // The holder is an inactive template that the controller uses for its digit holders.
        template.SetActive(false);
        var controller = ui.AddComponent<NumberTextController>();
        PlayerHost.Serialized(controller, "_numberTextHolderPrefab", holder);
        ui.SetActive(true);
        try
        {
            controller.SetNumber(-9);
            EngineDriver.Run(30);

            // The text of every child named _numberText is joined in hierarchy order, so the
            // expected string starting with "-" then "9" shows the sign comes first.
            Assert.Equal("-9F", string.Concat(ui.GetComponentsInChildren<TMPro.TextMeshProUGUI>().Where(t => t.name == "_numberText").Select(t => t.text)));
        }
        finally
        {
            // One frame after Destroy lets the removal take effect before the next test.
            Object.Destroy(ui);
            EngineDriver.Frame();
        }
    }
}
