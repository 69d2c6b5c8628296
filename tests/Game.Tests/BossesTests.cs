using System.Collections.Generic;
using System.Linq;
using _02.Scripts.Tutorial;
using _02.Scripts.Tutorial.Root;
using Cysharp.Threading.Tasks;
using Floor;
using Mirror;
using Setting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Wave.Spawn;
using Xunit;

public class BossesTests
{
    /// <summary>
    /// Writes its start and end to the shared log under its GameObject's name. Finish calls
    /// EndPhase, so the test decides when a phase ends.
    /// </summary>
    private class StepPhase : Phase
    {
        public List<string> Log;
        public void Finish() => EndPhase();
        protected override void OnStartPhase() => Log.Add(name + " start");
        protected override void OnEndPhase() => Log.Add(name + " end");
    }

    /// <summary>
    /// Its own start logs nothing, so the log holds only each child the queue reports as started
    /// and the queue's final end.
    /// </summary>
    private class StepQueue : PhaseQueue
    {
        public List<string> Log;
        public void Run(params Phase[] phases) => RunPhaseQueue(phases);
        protected override void OnStartPhase() { }
        protected override void OnEndPhase() => Log.Add("queue end");
        protected override void ChildPhaseStarted(Phase phase) => Log.Add("shown " + phase.name);
    }

    /// <summary>
    /// The log fixes the order. The queue reports a child as started before that child's own start
    /// runs. The next child starts only when the previous one ends. The queue ends after the last
    /// child ends.
    /// </summary>
    [Fact]
    public void TutorialQueueRunsItsPhasesOneAfterAnotherAndTellsTheParent()
    {
        var log = new List<string>();
        var queue = new GameObject("queue").AddComponent<StepQueue>();
        queue.Log = log;
        // Each step is parented under the queue and writes to the same log as the queue.
        StepPhase Step(string stepName)
        {
            var go = new GameObject(stepName);
            go.transform.SetParent(queue.transform);
            var step = go.AddComponent<StepPhase>();
            step.Log = log;
            return step;
        }
        var first = Step("first");
        var second = Step("second");

        queue.Run(first, second);
        Assert.Equal(new[] { "shown first", "first start" }, log);
        first.Finish();
        // Ending the first phase starts the second at once, with no frame run in between.
        Assert.True(second.IsRunning);
        second.Finish();

        Assert.Equal(new[] { "shown first", "first start", "first end", "shown second", "second start", "second end", "queue end" }, log);
    }

    /// <summary>
    /// Counts how often the shared screen queue shows this screen. GoText is empty because the test
    /// reads no text.
    /// </summary>
    private class SharedScreen : ISharedUI
    {
        public int Shown;
        public string GoText => string.Empty;
        public UniTask ShowUIAsync()
        {
            Shown++;
            return UniTask.CompletedTask;
        }
    }

    [Fact]
    public void SharedScreensShowOneAtATimeInIdOrder()
    {
        var (a, b, c) = (new SharedScreen(), new SharedScreen(), new SharedScreen());
        var canvasC = new GameObject("canvasC");
        canvasC.SetActive(false);

        // Sorted by id, the order is a (A1), c (A2), b (A3). Screen a is queued a second time
        // under the same id.
        a.EnqueueUI(new GameObject("canvasA"), System.Ulid.Parse("01ARZ3NDEKTSV4RRFFQ69G5FA1"));
        b.EnqueueUI(new GameObject("canvasB"), System.Ulid.Parse("01ARZ3NDEKTSV4RRFFQ69G5FA3"));
        c.EnqueueUI(canvasC, System.Ulid.Parse("01ARZ3NDEKTSV4RRFFQ69G5FA2"));
        a.EnqueueUI(new GameObject("again"), System.Ulid.Parse("01ARZ3NDEKTSV4RRFFQ69G5FA1"));
        // Only the first screen is shown. Queueing the others, and a's repeated id, shows nothing
        // more.
        Assert.Equal((1, 0, 0), (a.Shown, b.Shown, c.Shown));

        a.DequeueUI();
        // When a leaves, c is shown, because it has the next id. The counts show a is not shown
        // again for its repeated entry. The canvas c was queued with, which was inactive, is
        // turned on.
        Assert.Equal((1, 0, 1), (a.Shown, b.Shown, c.Shown));
        Assert.True(canvasC.activeSelf);
        c.DequeueUI();
        // After c leaves, b is shown, because it has the highest id.
        Assert.Equal(1, b.Shown);
        b.DequeueUI();
    }

    [Fact]
    public void WaveTimelineSpawnsEachMonsterAtItsHandlersPosition()
    {
        var network = StartHost();
        var monster = new GameObject("Monster");
        monster.AddComponent<NetworkIdentity>();
        var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
        var clip = timeline.CreateTrack<SpawnTrack>().CreateClip<SpawnPlayableAsset>();
        clip.duration = 1;
        var spawn = ((SpawnPlayableAsset)clip.asset).data;
        spawn.count = 3;
        spawn.prefabs = new[] { monster };
        // With a count of 3 on a line from (0,0) to (4,0), the expected spawns are at x 0, 2 and
        // 4: both ends and the midpoint.
        spawn.spawnHandler = new Wave.SpawnPosition.Shape.Line { points = new[] { new Vector2(0, 0), new Vector2(4, 0) } };
        var runner = new GameObject("wave").AddComponent<WaveRunner>();
        NetworkServer.Spawn(runner.gameObject); // the scene's network object, spawned with the server
        runner.GetComponent<PlayableDirector>().playableAsset = timeline;

        runner.StartWave();
        // At the 60 frames a second used elsewhere in this file, 80 frames carry the one-second
        // clip to its end.
        EngineDriver.Run(80);

        // Monsters are picked from every server-spawned object by name prefix. Sorting by x makes
        // the comparison independent of spawn order.
        var spawned = NetworkServer.spawned.Values.Where(i => i.name.StartsWith("Monster")).Select(i => i.transform.position).OrderBy(p => p.x).ToArray();
        // Each spawn is expected at z -2, with no random spread along the line.
        Assert.Equal(new[] { new Vector3(0, 0, -2), new Vector3(2, 0, -2), new Vector3(4, 0, -2) }, spawned);
        StopHost(network, runner.gameObject, monster);
    }

    [Fact]
    public void VSyncSettingIsAppliedAtOnceAndKeptBySaving()
    {
        var vSync = Settings.Game.Graphic.VSync;
        _ = _02.Scripts.SettingApplier.Instance;
        EngineDriver.Frame(); // its Start subscribes the appliers

        // Turning the setting off sets vSyncCount to 0 at once, with no frame run.
        vSync.Value.Value = false;
        Assert.Equal(0, QualitySettings.vSyncCount);
        Settings.Save();
        // Turned back on after the save, the setting is changed but not saved.
        vSync.Value.Value = true;
        Assert.Equal(1, QualitySettings.vSyncCount);
        // Reload drops the unsaved on and reapplies the saved off. vSyncCount is 0 again, and
        // PlayerPrefs holds 0 under the setting's key rather than the default of 1 passed to
        // GetInt.
        Settings.Reload();

        Assert.False(vSync.Value.Value);
        Assert.Equal(0, QualitySettings.vSyncCount);
        Assert.Equal(0, PlayerPrefs.GetInt(vSync.NameID, 1));
        // Reset and saved, so later tests start from the setting's default, which is on.
        vSync.Reset();
        Settings.Save();
    }

    // What a prefab holds in its serialized fields.
    private static void Serialized(object target, string field, object value)
    {
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
        // GetField with these flags does not return private fields declared in a base class, so
        // the loop climbs the base types until one declares the field. A name found nowhere in the
        // chain leaves type null, and the next call throws.
        var type = target.GetType();
        while (type.GetField(field, flags) == null) type = type.BaseType;
        type.GetField(field, flags).SetValue(target, value);
    }

    // Data rows of an enemy entity (under each row class it is searched by) and of the given boss skills.
    private static void LoadRows(string entityId, params string[] skillIds)
    {
        // A folder with a unique name keeps parallel or repeated runs apart. It is deleted right
        // after loading, so the rows last only as what Load read. StopHost reloads the default
        // directory afterwards.
        var sheets = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "boss-sheets-" + System.Guid.NewGuid())).FullName;
        // A single monster row with 100 maximum health and a move and attack speed of 1.
        var entity = $"[{{\"Id\":\"{entityId}\",\"EntityType\":\"Monster\",\"TeamType\":\"Monster\",\"Stats\":{{\"MaxHealth\":100,\"MoveSpeed\":1,\"AttackSpeed\":1}}}}]";
        foreach (var row in new[] { "Data.Entity", "Data.LivingEntity", "Data.MonsterEntity" })
            System.IO.File.WriteAllText(System.IO.Path.Combine(sheets, row + ".json"), entity);
        // Each skill row has a SkillRatio of 1, BeforeSkill None and an empty NextSkill.
        System.IO.File.WriteAllText(System.IO.Path.Combine(sheets, "Data.BossSkill.json"),
            "[" + string.Join(",", skillIds.Select(id => $"{{\"Id\":\"{id}\",\"SkillRatio\":1,\"BeforeSkill\":\"None\",\"NextSkill\":\"\"}}")) + "]");
        CyvaVan.Data.Database.Load(sheets);
        System.IO.Directory.Delete(sheets, true);
    }

    // An inactive prefab of a networked living entity, its data found by its id.
    internal static GameObject LivingPrefab(string entityId)
    {
        // Made inactive before its components are added, so, as in the engine, none of them wakes
        // until an active copy is made, and the id and fields set below are in place by then.
        var prefab = new GameObject(entityId);
        prefab.SetActive(false);
        prefab.AddComponent<NetworkIdentity>();
        var entity = prefab.AddComponent<LivingEntity>();
        entity.SetId(entityId);
        entity.AdditiveCollider2Ds = new Collider2D[0];
        // The entity's sprite transform is the prefab's own root.
        Serialized(entity, "spriteTransform", prefab.transform);
        return prefab;
    }

    // An inactive Rafflesia prefab of the test row with its bite skill.
    private static GameObject RafflesiaPrefab()
    {
        var prefab = LivingPrefab("Boss_Test");
        // The components a Rafflesia boss works with, added without set-up.
        foreach (var type in new[] { typeof(UnityEngine.Rendering.SortingGroup), typeof(Animator), typeof(Rigidbody2D), typeof(CustomNetworkAnimator), typeof(BossMove), typeof(SearchTarget), typeof(CircleCircleHolder), typeof(AnimationActiveControl), typeof(RafflesiaWatch) })
            prefab.AddComponent(type);
        // The bite skill needs an absorb sprite renderer. A plain SpriteRenderer on the prefab
        // root serves.
        Serialized(Skill<BossSkill_Bite>(prefab, "Skill_Bite"), "_naedanAbsorbSpriteRenderer", prefab.AddComponent<SpriteRenderer>());
        // The pivot type is a private nested class of RafflesiaWatch. Reflection builds one
        // default pivot and a List of that exact type, and the list is set as the component's only
        // pivot.
        var pivot = System.Activator.CreateInstance(typeof(RafflesiaWatch).GetNestedType("AnimationTransform", System.Reflection.BindingFlags.NonPublic));
        var pivots = (System.Collections.IList)System.Activator.CreateInstance(typeof(List<>).MakeGenericType(pivot.GetType()));
        pivots.Add(pivot);
        Serialized(prefab.GetComponent<RafflesiaWatch>(), "_pivots", pivots);
        return prefab;
    }

    // A skill holder of the row id under the boss prefab, used without a target.
    private static T Skill<T>(GameObject prefab, string id) where T : BossSkillHolder
    {
        var skill = new GameObject(id).AddComponent<T>();
        skill.transform.SetParent(prefab.transform);
        // The Id must match a skill row loaded by LoadRows, or one in the game's own sheets.
        Serialized(skill, "Id", id);
        Serialized(skill, "_isNotNeedTarget", true);
        return skill;
    }

    private static NetworkManager StartHost()
    {
        EngineDriver.Boot(typeof(BossesTests).Assembly); // play mode: the test assembly has nothing to boot
        var network = new GameObject("network").AddComponent<NetworkManager>();
        // No player object is made for the host, so these boss tests run with no player to target.
        network.autoCreatePlayer = false;
        network.StartHost();
        return network;
    }

    private static void StopHost(NetworkManager network, params Object[] objects)
    {
        // Destroy takes effect at the end of the frame, so the next frame runs before the host
        // stops.
        foreach (var o in objects) Object.Destroy(o);
        EngineDriver.Frame(); // gone while the server runs, as at a scene change: a wave runner lets go of the spawn event
        // The host stops only after the objects are gone.
        network.StopHost();
        Object.Destroy(network.gameObject);
        EngineDriver.Frame();
        // Later tests then read the game's own rows instead of those from LoadRows.
        CyvaVan.Data.Database.Load(CyvaVan.Data.Database.DefaultDirectory);
    }

    [Fact]
    public void WaveIsClearedOnlyOnceItsTimelineEndedAndEverySpawnedMonsterDied()
    {
        LoadRows("Monster_Test");
        var network = StartHost();
        var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
        var clip = timeline.CreateTrack<SpawnTrack>().CreateClip<SpawnPlayableAsset>();
        // A half-second clip that spawns two monsters of the test row.
        clip.duration = 0.5;
        var spawn = ((SpawnPlayableAsset)clip.asset).data;
        (spawn.count, spawn.prefabs) = (2, new[] { LivingPrefab("Monster_Test") });
        var damage = new GameObject("damage").AddComponent<LivingEntityManager>();
        NetworkServer.Spawn(damage.gameObject); // the scene's network object, spawned with the server
        var goal = new GameObject("goal");
        goal.SetActive(false);
        // The goal object stays inactive while its text fields are set, so GoalUI wakes with them
        // in place.
        var goalUI = goal.AddComponent<UI.Clock.GoalUI>();
        Serialized(goalUI, "goalText", goal.AddComponent<LanguageText>());
        Serialized(goalUI, "goalTarget", goal.AddComponent<TMPro.TextMeshProUGUI>());
        goal.SetActive(true);
        var runner = new GameObject("wave").AddComponent<WaveRunner>();
        NetworkServer.Spawn(runner.gameObject); // the scene's network object, spawned with the server
        var director = runner.GetComponent<PlayableDirector>();
        (director.playableAsset, director.extrapolationMode) = (timeline, DirectorWrapMode.None);
        int cleared = 0;
        void OnCleared(InGameEvent.UnderworldEvent.OnCombatEndEvent _) => cleared++;
        GameEvent.Subscribe<InGameEvent.UnderworldEvent.OnCombatEndEvent>(OnCleared);

        runner.StartWave();
        // Both monsters are out after 20 frames.
        EngineDriver.Run(20);
        var monsters = NetworkServer.spawned.Values.Select(i => i.GetComponent<LivingEntity>()).Where(e => e != null && e.Id == "Monster_Test").ToArray();
        Assert.Equal(2, monsters.Length);
        monsters[0].Kill();
        EngineDriver.Run(60);
        // The timeline has ended, but one monster still lives, so no clear event has fired.
        Assert.False(runner.IsPlaying);
        Assert.Equal(0, cleared);
        // The last monster is killed twice. The single count at the end shows that a repeated
        // death does not clear the wave again.
        monsters[1].Kill();
        monsters[1].Kill();
        EngineDriver.Frame(); // the host's client hears the wave cleared

        // Unsubscribed before asserting, so a failing assertion does not leave the handler on the
        // global event.
        GameEvent.Unsubscribe<InGameEvent.UnderworldEvent.OnCombatEndEvent>(OnCleared);
        Assert.Equal(1, cleared);
        // The monster prefab is destroyed too, because this test made it.
        StopHost(network, runner.gameObject, damage.gameObject, goal, spawn.prefabs[0]);
    }

    [Fact]
    public void AMonsterPlacedInTheUnderworldStaysOutOfPlayTillItsFloorIsReady()
    {
        LoadRows("Monster_Test");
        var network = StartHost();
        var prefab = LivingPrefab("Monster_Test");
        var marker = new GameObject("marker");
        marker.SetActive(false);
        // The marker stays inactive until its prefab is set, so the element wakes with it.
        var element = marker.AddComponent<MapNetworkElement>();
        element.prefab = prefab.GetComponent<NetworkIdentity>();
        marker.SetActive(true); // underworld mode is on by default
        EngineDriver.Run(5);

        var monster = NetworkServer.spawned.Values.Select(i => i.GetComponent<LivingEntity>()).Single(e => e != null && e.Id == "Monster_Test");
        // The monster is spawned on the server but not yet counted among the entities.
        // OnFloorReady adds it at once.
        Assert.DoesNotContain(monster, MonoSingleton<EntityManager>.Instance.Entities);
        element.OnFloorReady();
        Assert.Contains(monster, MonoSingleton<EntityManager>.Instance.Entities);
        StopHost(network, marker, monster.gameObject, prefab);
    }

    [Fact]
    public void BossPicksItsUsableSkillRunsItOverFramesAndGoesIdleAfter()
    {
        LoadRows("Boss_Test", "Skill_Wait");
        var network = StartHost();
        var prefab = LivingPrefab("Boss_Test");
        prefab.AddComponent<UnityEngine.Rendering.SortingGroup>();
        prefab.AddComponent<Animator>();
        prefab.AddComponent<Rigidbody2D>();
        prefab.AddComponent<CustomNetworkAnimator>();
        prefab.AddComponent<BossMove>();
        prefab.AddComponent<BossWatch>();
        prefab.AddComponent<SearchTarget>();
        Skill<BossSkillDoNoting>(prefab, "Skill_Wait");

        // Taken from the network pool with the BossBase component as its prefab, at the origin.
        var boss = NetworkPoolManager.Get(prefab.AddComponent<BossBase>(), Vector3.zero, Quaternion.identity);
        var holder = boss.GetComponentInChildren<BossSkillDoNoting>();
        EngineDriver.Run(5);
        // Within 5 frames the boss picks its only skill. The holder is using it, and the boss is
        // attacking.
        Assert.True(holder.UsingSkill);
        Assert.Equal(BossStatus.Attack, boss.BossStatus);
        EngineDriver.Run(60);

        // Within 60 more frames the skill has finished and the boss is idle again.
        Assert.False(holder.UsingSkill);
        Assert.Equal(BossStatus.Idle, boss.BossStatus);
        StopHost(network, prefab);
    }

    [Fact]
    public void SpikeSkillsCustomArcFiresOnlyInsideTheArcItFacesNearestStepFirst()
    {
        LoadRows("Boss_Test", "Skill_Spike", "Skill_Bite");
        var network = StartHost();
        // The prefab comes from that resource path, and the components the spike needs are added
        // to it here.
        var spikePrefab = Resources.Load<GameObject>("Network/BOSS/Spike"); // the prefab the boss loads its spikes from
        spikePrefab.AddComponent<NetworkIdentity>();
        var spikeAnimation = new GameObject("animation");
        spikeAnimation.transform.SetParent(spikePrefab.transform);
        spikeAnimation.AddComponent<Animator>();
        spikeAnimation.AddComponent<SmartAnimationEvent>();
        Serialized(spikePrefab.AddComponent<Spike>(), "_spikeUpEffect", spikeAnimation.AddComponent<ParticleSystem>());
        var prefab = RafflesiaPrefab();
        var spikeSkill = Skill<BossSkill_Spike>(prefab, "Skill_Spike");
        // The custom pattern is the one with the arc and stepped distances the assertions check.
        Serialized(spikeSkill, "_spikePatternType", BossSkill_Spike.SpikePatternType.Custom);
        var rafflesia = prefab.AddComponent<RafflesiaBoss>();
        Serialized(rafflesia, "_spikeSkills", new List<BossSkillHolder> { spikeSkill });
        var head = new GameObject("head");
        Serialized(rafflesia, "_headTransform", head.transform);
        Serialized(rafflesia, "_bodyCollider", prefab.AddComponent<CircleCollider2D>());

        var warnings = new GameObject("warnings").AddComponent<WarningRangeManager>();
        var boss = NetworkPoolManager.Get(rafflesia, new Vector3(3, 1), Quaternion.identity);
        // Spike positions are taken relative to the boss, which stands at (3, 1).
        Vector2[] Spikes() => NetworkServer.spawned.Values.Where(i => i.GetComponent<Spike>()).Select(i => (Vector2)(i.transform.position - boss.transform.position)).ToArray();
        EngineDriver.Run(5);
        var first = Spikes();
        EngineDriver.Run(60);
        var all = Spikes();

        // With no target the skill faces right: of the 5-unit disc's 93 spots, the 21 within 30 degrees
        // of it fall, the 3 nearer than one 1.5-unit step first.
        Assert.Equal(3, first.Length);
        Assert.All(first, o => Assert.True(o.magnitude < 1.5f));
        Assert.Equal(21, all.Length);
        // The spot under the boss has no direction, so it is left out of the angle check.
        Assert.All(all.Where(o => o != Vector2.zero), o => Assert.InRange(Vector2.Angle(Vector2.right, o), 0f, 30f));
        StopHost(network, prefab, spikePrefab, warnings.gameObject, head);
    }

    [Fact]
    public void BossPieceKnockedStraightIntoAPlayerBouncesBackOffIt()
    {
        var player = PlayerHost.Prefab();
        var network = PlayerHost.Start(player);
        var prefab = LivingPrefab("Entity_Fragment_215");
        var piece = prefab.AddComponent<BossPiece>();
        // With no random offset, the piece moves only along the blow it takes.
        Serialized(piece, "_randomOffsetRange", 0f);
        var at = (Vector2)NetworkClient.localPlayer.transform.position;
        // The piece starts 1.5 units directly below the local player.
        piece = NetworkPoolManager.Get(piece, at + Vector2.down * 1.5f, Quaternion.identity);
        EngineDriver.Frame();

        // The blow points straight up, at the player.
        piece.GetComponent<LivingEntity>().TakeDamage(new AttackEvent(NetworkClient.localPlayer.GetComponent<Player>(), 1f, DamageType.Melee, Vector2.up));
        EngineDriver.Run(60);

        // The piece still lies below the player's y, so it bounced back instead of passing
        // through.
        Assert.True(piece.transform.position.y < at.y, $"the piece went on to {piece.transform.position.y}, past the player at {at.y}");
        Object.Destroy(piece.gameObject);
        Object.Destroy(prefab);
        PlayerHost.Stop(network, player);
    }

    [Fact]
    public void BossRingStrikesHurtAVisiblePlayerStandingInTheirRange()
    {
        var playerPrefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(playerPrefab);
        var player = NetworkClient.localPlayer.GetComponent<Player>();
        var warnings = new GameObject("warnings").AddComponent<WarningRangeManager>();
        var prefab = LivingPrefab("Entity_RafflesiaBoss_175");
        foreach (var type in new[] { typeof(UnityEngine.Rendering.SortingGroup), typeof(Animator), typeof(Rigidbody2D), typeof(CustomNetworkAnimator), typeof(BossMove), typeof(BossWatch), typeof(SearchTarget) })
            prefab.AddComponent(type);
        new GameObject("deadMove", typeof(BoxerDeadMoveProgress)).transform.SetParent(prefab.transform);
        var boxer = prefab.AddComponent<Boxer>(); // the Boxer ring takes no other boss
        var rings = new List<GameObject>(); // and what else the test made
        foreach (var sweat in new[] { "_sweatEffect", "_sweatEffect2", "_sweatEffect3", "_sweatEffect4", "_sweatEffect5" })
        {
            rings.Add(new GameObject(sweat));
            Serialized(boxer, sweat, rings[^1].AddComponent<ParticleSystem>());
        }
        // The boss stands 20 units to the right, away from the player each ring is centred on.
        var boss = NetworkPoolManager.Get(boxer, player.transform.position + Vector3.right * 20, Quaternion.identity);
        var fall = new GameObject("fall");
        fall.SetActive(false);
        // Builds a ring of type T with a 2-unit range centred on the player and tied to the boss.
        // It runs the ring's warning and damage over half a second. After 60 frames, the player's
        // health must be lower than before.
        void Strike<T>(System.Action<T, float> warningAndDamage) where T : BossProductionSupporter
        {
            var ringPrefab = new GameObject(typeof(T).Name);
            ringPrefab.SetActive(false);
            ringPrefab.AddComponent<NetworkIdentity>();
            var ring = ringPrefab.AddComponent<T>();
            Serialized(ring, "_range", 2f);
            Serialized(ring, "_damageArea", ringPrefab.transform);
            Serialized(ring, "_fallEffectPrefab", fall);
            ring = NetworkPoolManager.Get(ring, player.transform.position, Quaternion.identity);
            // Each ring prefab and instance is kept so it can be destroyed at the end.
            rings.Add(ringPrefab);
            rings.Add(ring.gameObject);
            ring.SetBossBase(boss);
            var health = player.Health;
            warningAndDamage(ring, 0.5f);
            EngineDriver.Run(60);
            Assert.True(player.Health < health, $"{typeof(T).Name} left the player at {player.Health} of {health}");
        }

        Strike<OresterBossRing>((ring, duration) => ring.WarningAndDamage(duration));
        Strike<TeleportBossRing>((ring, duration) => ring.WarningAndDamage(duration));
        Strike<MoldyBossRing>((ring, duration) => ring.WarningAndDamage(duration));
        Strike<BoxerBossRing>((ring, duration) => ring.WarningAndDamage(duration));

        foreach (var ring in rings) Object.Destroy(ring);
        Object.Destroy(boss.gameObject);
        Object.Destroy(prefab);
        Object.Destroy(fall);
        Object.Destroy(warnings.gameObject);
        PlayerHost.Stop(network, playerPrefab);
    }

    [Fact]
    public void SquareSpawnZoneSpawnsOnItsFourSidesEquallyOften()
    {
        var zone = new GameObject("square").AddComponent<SquareSpawnZoneComponent>();
        // A fixed seed makes the 4000 draws the same on every run.
        Random.InitState(7);
        var sides = new int[4]; // left, right, bottom, top
        for (var i = 0; i < 4000; i++)
        {
            var at = zone.GetSpawnPos(null);
            // A point more than 17.5 from the centre in x counts as the left or right side, by its
            // sign. Any other point counts as bottom or top, by the sign of y.
            sides[Mathf.Abs(at.x) > 17.5f ? (at.x < 0 ? 0 : 1) : (at.y < 0 ? 2 : 3)]++;
        }

        // 4000 draws give 1000 a side on average. Each side must fall within 150 of that.
        Assert.All(sides, count => Assert.InRange(count, 850, 1150));
        Object.Destroy(zone.gameObject);
        EngineDriver.Frame();
    }

    [Fact]
    public void BoolSettingRowShowsItsSettingAndEitherArrowFlipsIt()
    {
        var vSync = Settings.Game.Graphic.VSync;
        vSync.Reset(); // on
        var row = new GameObject("row");
        row.SetActive(false); // a template, shown once initialized
        var ui = row.AddComponent<BoolSettingElementUI>();
        T Child<T>(string childName) where T : Component
        {
            var go = new GameObject(childName);
            go.transform.SetParent(row.transform);
            // Text children get a TextMeshProUGUI, and the arrow buttons get an Image.
            go.AddComponent(typeof(T) == typeof(LanguageText) ? typeof(TMPro.TextMeshProUGUI) : typeof(UnityEngine.UI.Image));
            return go.AddComponent<T>();
        }
        var valueText = Child<LanguageText>("value");
        var (left, right) = (Child<BoolSettingButton>("left"), Child<BoolSettingButton>("right"));
        (left.image, right.image) = (left.GetComponent<UnityEngine.UI.Image>(), right.GetComponent<UnityEngine.UI.Image>());
        foreach (var (field, value) in new (string, object)[] { ("label", Child<LanguageText>("label")), ("valueText", valueText), ("leftButton", left), ("rightButton", right) })
            Serialized(ui, field, value);
        // Sends a pointer click through ExecuteEvents, the same route an actual click on the arrow
        // takes.
        void Click(Component arrow) => ExecuteEvents.Execute(arrow.gameObject, new PointerEventData(null), ExecuteEvents.pointerClickHandler);

        // Initialized while the row is inactive, then shown, as a template row would be.
        ui.Initialize(vSync);
        row.SetActive(true);
        // The setting is on, so the value text shows Setting_On. The left arrow flips it off, and
        // the right arrow flips it back on.
        Assert.Equal("Setting_On", valueText.Key);
        Click(left);
        Assert.Equal((false, "Setting_Off"), (vSync.Value.Value, valueText.Key));
        Click(right);

        Assert.Equal((true, "Setting_On"), (vSync.Value.Value, valueText.Key));
        Object.Destroy(row);
        EngineDriver.Frame();
    }

    [Fact]
    public void AFlameRefreshedWhileItFadesKeepsItsCellForItsNewLife()
    {
        var network = StartHost();
        GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<Animator>();
            return go;
        }
        var pillar = Prefab("Pillar").AddComponent<Prototype.Boss.BomberBoss.BomberPillar>();
        var destructible = Prefab("DestructiblePillar").AddComponent<Prototype.Boss.BomberBoss.DestructibleBomberPillar>();
        var flame = Prefab("FlameFloor").AddComponent<Prototype.Boss.BomberBoss.BomberFlameFloor>();
        (pillar.animator, destructible.animator, flame.animator) = (pillar.GetComponent<Animator>(), destructible.GetComponent<Animator>(), flame.GetComponent<Animator>());
        var mapObject = new GameObject("BomberMap");
        mapObject.SetActive(false);
        mapObject.AddComponent<NetworkIdentity>();
        var map = mapObject.AddComponent<Prototype.Boss.BomberBoss.BomberMap>();
        Serialized(map, "pillarPrefab", pillar);
        Serialized(map, "destructiblePillarPrefab", destructible);
        Serialized(map, "flameFloorPrefab", flame);
        mapObject.SetActive(true);
        NetworkServer.Spawn(mapObject);
        map.RpcGenerateInitialMap(0, 1);
        EngineDriver.Frame();
        var cell = new Vector2Int(1, 8); // an empty cell of the first layout
        map.SpawnOrRefreshFlameAt(cell);
        // The flame element that now fills the cell.
        var burning = map.GetElementAtPosition(cell);
        EngineDriver.Run(100); // its 1.5 s life is over and it fades for 0.5 s

        // The flame is refreshed while it is still fading.
        map.SpawnOrRefreshFlameAt(cell); // a new blast reaches it
        // 50 more frames take it past where its fade would have ended.
        EngineDriver.Run(50);

        Assert.NotNull(burning);
        // The same element still fills the cell and is still active, so the refresh did not free
        // the cell or hide the flame.
        Assert.Same(burning, map.GetElementAtPosition(cell));
        Assert.True(((MonoBehaviour)burning).gameObject.activeSelf);
        StopHost(network, mapObject, pillar.gameObject, destructible.gameObject, flame.gameObject);
    }

    [Fact]
    public void AwakenedRafflesiaWaitsOutTheCooldownOfItsAwakenOnlySkill()
    {
        LoadRows("Boss_Test", "Skill_Wait", "Skill_Bite");
        var network = StartHost();
        var prefab = RafflesiaPrefab();
        var awakenSkill = Skill<BossSkillDoNoting>(prefab, "Skill_Wait");
        // An awaken-only skill with a 100-second cooldown.
        awakenSkill.isAwakenOnlySkill = true;
        Serialized(awakenSkill, "SkillCoolTimeField", 100f);
        var rafflesia = prefab.AddComponent<RafflesiaBoss>();
        var head = new GameObject("head");
        Serialized(rafflesia, "_headTransform", head.transform);
        Serialized(rafflesia, "_bodyCollider", prefab.AddComponent<CircleCollider2D>());

        var boss = NetworkPoolManager.Get(rafflesia, Vector3.zero, Quaternion.identity);
        var used = new List<BossSkillHolder>();
        // Records every skill the boss uses.
        boss.OnUseSkillEvent += used.Add;
        EngineDriver.Frame();
        boss.ForceAwaken();
        // 300 frames are five seconds at the file's 60 a second, far short of the 100-second
        // cooldown.
        EngineDriver.Run(300);

        // The 1-second skill runs once; its 100-second cooldown keeps it from running again.
        Assert.Single(used);
        Assert.IsType<BossSkillDoNoting>(used[0]);
        StopHost(network, prefab, head);
    }

    [Fact]
    public void LaserStopsAtAWallInItsWay()
    {
        var linePrefab = new GameObject("line");
        linePrefab.AddComponent<LineRenderer>();
        var line = linePrefab.AddComponent<Prototype.Boss.LaserBoss.LaserLine>();
        var origin = new GameObject("laser");
        origin.SetActive(false);
        var laser = origin.AddComponent<Prototype.Boss.LaserBoss.LaserOrigin>();
        Serialized(laser, "laserLinePrefab", line);
        // Mask 1 holds only layer 0. A new GameObject such as the wall sits on layer 0, so the
        // beam can hit it.
        Serialized(laser, "collisionLayer", (LayerMask)1);
        origin.SetActive(true);
        var wall = new GameObject("wall");
        wall.transform.position = new Vector3(3, 0);
        // A box 1 unit wide centred at x 3, so its near face is at x 2.5.
        wall.AddComponent<BoxCollider2D>().size = new Vector2(1, 4);
        EngineDriver.Frame();

        // The beam, 100 units long, ends on the wall's near face.
        var drawn = origin.GetComponentInChildren<LineRenderer>();
        // The comparison holds to 3 decimal places.
        Assert.Equal(2.5f, drawn.GetPosition(1).x, 3);
        Object.Destroy(origin);
        Object.Destroy(wall);
        Object.Destroy(linePrefab);
        EngineDriver.Frame();
    }

    [Fact]
    public void MagneticBossWithTooFewIronBallsToPairEndsThePairingSkillAndGoesIdle()
    {
        LoadRows("Boss_Test", "Skill_Pairing");
        var network = StartHost();
        var prefab = LivingPrefab("Boss_Test");
        foreach (var type in new[] { typeof(UnityEngine.Rendering.SortingGroup), typeof(Animator), typeof(Rigidbody2D), typeof(CustomNetworkAnimator), typeof(BossMove), typeof(BossWatch), typeof(SearchTarget) })
            prefab.AddComponent(type);
        Skill<Prototype.Boss.MagneticBoss.Skill.PairingIronBall>(prefab, "Skill_Pairing");

        var boss = NetworkPoolManager.Get(prefab.AddComponent<Prototype.Boss.MagneticBoss.MagneticBoss>(), Vector3.zero, Quaternion.identity);
        boss.SkillIndex = 5; // the first phase's pairing slot, with no iron ball out
        var holder = boss.GetComponentInChildren<Prototype.Boss.MagneticBoss.Skill.PairingIronBall>();
        var used = 0;
        boss.OnUseSkillEvent += _ => used++;
        EngineDriver.Run(60);

        // With no iron ball out, the pairing skill is used once and then ends. The boss is idle,
        // and its skill index has gone back to 0.
        Assert.Equal(1, used);
        Assert.False(holder.UsingSkill);
        Assert.Equal(BossStatus.Idle, boss.BossStatus);
        Assert.Equal(0, boss.SkillIndex);
        StopHost(network, prefab);
    }

    [Fact]
    public void ACutsceneTimelinePlayedAgainSoundsItsAudioClipAgain()
    {
        var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
        var clip = timeline.CreateTrack<AudioTrack>().CreateClip<AudioPlayableAsset>();
        ((AudioPlayableAsset)clip.asset).clip = new AudioClip { length = 0.1f };
        (clip.start, clip.duration) = (0.2, 0.3);
        var go = new GameObject("Cutscene");
        go.SetActive(false);
        var director = go.AddComponent<PlayableDirector>();
        (director.playableAsset, director.extrapolationMode) = (timeline, DirectorWrapMode.None);
        go.AddComponent<TimelineAudioPlayer>(); // as a boss ring adds it to its director
        go.SetActive(true);
        var source = go.GetComponent<AudioSource>();

        // Plays the director from the start and reports whether the audio source played on any of
        // the next 60 frames.
        bool PlayedHeard()
        {
            director.Play();
            var heard = false;
            for (var frame = 0; frame < 60; frame++) // one second: the timeline ends at 0.5 and stops
            {
                EngineDriver.Frame();
                heard |= source.isPlaying;
            }
            return heard;
        }

        try
        {
            // Both plays must be heard. The second shows that replaying the timeline sounds the
            // clip again.
            Assert.Equal((true, true), (PlayedHeard(), PlayedHeard()));
        }
        finally
        {
            // Cleanup runs even if the assertion fails.
            Object.Destroy(go);
            EngineDriver.Frame();
        }
    }

    [Fact]
    public void ASubmitNotifiedToAStartedButtonRunsItsHandlersOnce()
    {
        var button = new GameObject("button").AddComponent<SelectableProxy>();
        EngineDriver.Frame(); // its Start subscribes the submit
        var submits = 0;
        button.OnSubmit.AddListener(() => submits++);

        button.NotifySubmit(); // as a mate's submit synced over the network is

        // The handler ran once, not once for the notification and again through the subscription.
        Assert.Equal(1, submits);
        Object.Destroy(button.gameObject);
        EngineDriver.Frame();
    }

    [Fact]
    public void MoleDiggingAHoleWarnsWhereItDigsBeforeTheHoleOpens()
    {
        var playerPrefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(playerPrefab);
        var warnings = new GameObject("warnings").AddComponent<WarningRangeManager>();
        NetworkServer.Spawn(warnings.gameObject); // the scene's network object, spawned with the server
        var circle = new GameObject("WarningCircle");
        circle.SetActive(false);
        Serialized(circle.AddComponent<WarningRange>(), "warningType", WarningType.Circle);
        // The preset dictionary is private and static, so it is read by reflection.
        var presets = (Dictionary<WarningType, WarningRange>)typeof(WarningUtility).GetField("_presetDict", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
        presets[WarningType.Circle] = circle.GetComponent<WarningRange>(); // as the addressable preset loads
        var holePrefab = new GameObject("Hole");
        holePrefab.SetActive(false);
        foreach (var type in new[] { typeof(NetworkIdentity), typeof(Animator), typeof(CustomNetworkAnimator), typeof(AnimationEventTrigger), typeof(ItemDetector.RockCollector) })
            holePrefab.AddComponent(type);
        var hole = holePrefab.AddComponent<Hole>();
        Serialized(hole, "_rockObject", new GameObject("rock"));
        var prefab = LivingPrefab("Entity_RafflesiaBoss_175");
        foreach (var type in new[] { typeof(UnityEngine.Rendering.SortingGroup), typeof(Animator), typeof(Rigidbody2D), typeof(CustomNetworkAnimator), typeof(BossMove), typeof(BossWatch), typeof(SearchTarget) })
            prefab.AddComponent(type);
        var dig = Skill<BossSkill_DigHole>(prefab, "BossSkill_ChaseTarget_118"); // a skill row of the game's sheets
        // A skill scale of 4, which the warning circle's x scale is expected to match.
        Serialized(dig, "SkillScaleField", 4f);
        var mole = prefab.AddComponent<Mole>();
        // One phase, which digs at most once.
        Serialized(mole, "_phaseInfos", new List<Mole.PhaseInfo> { new() { MaxDigCount = 1 } });
        Serialized(mole, "_holePrefab", hole);

        var boss = NetworkPoolManager.Get(mole, Vector3.zero, Quaternion.identity);
        var used = 0;
        boss.OnUseSkillEvent += _ => used++;
        // Runs frames until the boss uses its first skill, giving up after 300 frames.
        for (var frame = 0; used == 0 && frame < 300; frame++) EngineDriver.Frame();
        EngineDriver.Run(15); // within the half second before the hole opens
        // This overload leaves inactive objects out, so the inactive circle preset is not counted.
        var shown = Object.FindObjectsByType<WarningRange>(FindObjectsSortMode.None);

        // A circle of the hole's size stands where the dig lands.
        Assert.Single(shown);
        // The expected scale is (4, 2, 1).
        Assert.Equal(new Vector3(4, 2, 1), shown[0].transform.localScale);
        // The preset is taken out again so later tests do not find it.
        presets.Remove(WarningType.Circle);
        Object.Destroy(boss.gameObject);
        foreach (var o in new Object[] { prefab, holePrefab, circle, warnings.gameObject }) Object.Destroy(o);
        PlayerHost.Stop(network, playerPrefab);
    }

    [Fact]
    public void BatteryBossDyingWhileItsChainLightningVolleyShakesTakesTheBulletsBack()
    {
        var playerPrefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(playerPrefab);
        var spots = new GameObject("spots"); // the generator and pump spots, never reached here
        spots.SetActive(false);
        var generators = new GameObject("generators"); // the scene's generator holder a battery boss looks for
        generators.SetActive(false);
        var generatorHolder = generators.AddComponent<GeneratorHoler>();
        Serialized(generatorHolder, "_generator", spots.AddComponent<MapNetworkElement>());
        Serialized(generatorHolder, "_waterPump", spots.AddComponent<MapNetworkElement>());
        generators.SetActive(true);
        var paths = new GameObject("paths", typeof(RunPathCollector));
        var bulletPrefab = new GameObject("LightningBullet");
        bulletPrefab.SetActive(false);
        var prefab = LivingPrefab("Entity_BatteryMan_181");
        foreach (var type in new[] { typeof(UnityEngine.Rendering.SortingGroup), typeof(Animator), typeof(Rigidbody2D), typeof(CustomNetworkAnimator), typeof(BossMove), typeof(BossWatch), typeof(SearchTarget) })
            prefab.AddComponent(type);
        var chain = Skill<BossSkill_ChainLightningBullet>(prefab, "BossSkill_ChaseTarget_118"); // a skill row of the game's sheets
        // A range of 100 covers any place the target can stand.
        Serialized(chain, "SkillRangeField", 100f);
        Serialized(chain, "_positionType", System.Enum.ToObject(typeof(BossSkill_ChainLightningBullet).GetNestedType("PositionType", System.Reflection.BindingFlags.NonPublic), 1)); // the arena's centre, where it stands
        Serialized(chain, "_lightningBulletPrefab", bulletPrefab);
        Serialized(chain, "_firePoint", chain.transform);
        // BulletInfo is a private nested type. One entry with a Count of 3 is built by reflection
        // and set as the only bullet info, in a List of that exact type.
        var info = System.Activator.CreateInstance(typeof(BossSkill_ChainLightningBullet).GetNestedType("BulletInfo", System.Reflection.BindingFlags.NonPublic));
        Serialized(info, "Count", 3);
        var infos = (System.Collections.IList)System.Activator.CreateInstance(typeof(List<>).MakeGenericType(info.GetType()));
        infos.Add(info);
        Serialized(chain, "_bulletInfo", infos);
        var battery = prefab.AddComponent<BatteryBoss>();
        Serialized(battery, "_lightningEffect", prefab.AddComponent<UnityEngine.VFX.VisualEffect>());
        // Counts objects named exactly LightningBullet. Inactive objects are left out, so the
        // inactive bullet prefab is not counted.
        int Active() => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "LightningBullet");

        var boss = NetworkPoolManager.Get(battery, Vector3.zero, Quaternion.identity);
        try
        {
            // Waits up to 300 frames for the volley to appear.
            for (var frame = 0; Active() == 0 && frame < 300; frame++) EngineDriver.Frame();
            EngineDriver.Run(5); // within the volley's 0.4-second shake
            // Three bullets, from the Count of 3.
            Assert.Equal(3, Active());
            boss.CurrentEntity.TakeDamage(new AttackEvent(null, 99999, DamageType.IgnoreInvincible) { isForceKill = true }); // a killing blow its barrier does not stop
            EngineDriver.Run(2);

            // Two frames after the boss dies, no bullet is left active.
            Assert.Equal(0, Active());
        }
        finally
        {
            foreach (var o in new Object[] { boss.gameObject, prefab, bulletPrefab, generators, spots, paths }) Object.Destroy(o);
            PlayerHost.Stop(network, playerPrefab);
        }
    }

    // A laser boss of the test row at the centre with the skill of the row id, its beams made from a laser
    // prefab; gives back what was made, to destroy after.
    private static (Prototype.Boss.LaserBoss.LaserBoss Boss, Object[] Made) LaserBossWith<T>(string id, System.Action<T> setUp) where T : Prototype.Boss.LaserBoss.LaserBossSkill
    {
        var linePrefab = new GameObject("line");
        linePrefab.AddComponent<LineRenderer>();
        var warningPrefab = new GameObject("warning");
        warningPrefab.SetActive(false);
        var warning = warningPrefab.AddComponent<Prototype.Boss.LaserBoss.Skill.LaserWarning>();
        Serialized(warning, "spriteRenderer", warningPrefab.AddComponent<SpriteRenderer>());
        // A linear curve from 0 to 1 for the warning's fade.
        Serialized(warning, "curve", AnimationCurve.Linear(0, 0, 1, 1));
        var originPrefab = new GameObject("laser");
        originPrefab.SetActive(false);
        var laser = originPrefab.AddComponent<Prototype.Boss.LaserBoss.LaserOrigin>();
        Serialized(laser, "laserLinePrefab", linePrefab.AddComponent<Prototype.Boss.LaserBoss.LaserLine>());
        // The warning prefab is a public field, so it is set directly rather than through
        // Serialized.
        laser.warningPrefab = warning;
        var prefab = LivingPrefab("Boss_Test");
        foreach (var type in new[] { typeof(UnityEngine.Rendering.SortingGroup), typeof(Animator), typeof(Rigidbody2D), typeof(CustomNetworkAnimator), typeof(BossMove), typeof(BossWatch), typeof(SearchTarget), typeof(_02.Scripts.UI.StateEventProxy) })
            prefab.AddComponent(type);
        var skill = Skill<T>(prefab, id);
        Serialized(skill, "laserOriginPrefab", laser);
        setUp(skill);
        var laserBoss = prefab.AddComponent<Prototype.Boss.LaserBoss.LaserBoss>();
        // The boss's animator and state-event proxy are wired to the components added above.
        Serialized(laserBoss, "animator", prefab.GetComponent<CustomNetworkAnimator>());
        Serialized(laserBoss, "stateEventProxy", prefab.GetComponent<_02.Scripts.UI.StateEventProxy>());
        var boss = NetworkPoolManager.Get(laserBoss, Vector3.zero, Quaternion.identity);
        // Everything made here, for StopHost to destroy.
        return (boss, new Object[] { boss.gameObject, prefab, originPrefab, warningPrefab, linePrefab });
    }

    // The laser boss's animator enters a state of the tag, as its state events tell the boss.
    private static void EnterState(Prototype.Boss.LaserBoss.LaserBoss boss, int tag)
    {
        var collector = ScriptableObject.CreateInstance<_02.Scripts.UI.StateEventCollector>();
        // AnimatorStateInfo is a struct, so it is boxed first. SetValue on an unboxed copy would
        // change a temporary that is then lost.
        object state = new AnimatorStateInfo();
        typeof(AnimatorStateInfo).GetProperty(nameof(AnimatorStateInfo.tagHash)).SetValue(state, tag);
        collector.OnStateEnter(boss.GetComponent<Animator>(), (AnimatorStateInfo)state, 0);
        Object.Destroy(collector);
    }

    [Fact]
    public void LaserFanBurstGivesItsBeamsBackToThePoolOnceTheyFade()
    {
        LoadRows("Boss_Test", "Skill_FanBurst");
        var network = StartHost();
        var (boss, made) = LaserBossWith<Prototype.Boss.LaserBoss.Skill.LaserFanBurst>("Skill_FanBurst", fan =>
        {
            // A single burst.
            Serialized(fan, "burstTimes", 1);
            // PositionType is an auto-property, so its compiler-named backing field is what gets
            // set.
            Serialized(fan, "<PositionType>k__BackingField", Prototype.Boss.LaserBoss.PositionType.Corner); // away from the centre it starts at
        });
        EnterState(boss, AnimatorHash.Idle);
        // Waits up to 600 frames for the boss to set IsAttacking. Then it reports the attack state
        // entered, as the animator's state events would.
        for (var frame = 0; !boss.GetComponent<Animator>().GetBool(AnimatorHash.IsAttacking) && frame < 600; frame++) EngineDriver.Frame();
        EnterState(boss, AnimatorHash.Attack);
        EngineDriver.Run(240); // a 2.1-second burst, then the beams' 1-second fade

        // Once the beams fade, no laser origin is left under the boss.
        Assert.Empty(boss.GetComponentsInChildren<Prototype.Boss.LaserBoss.LaserOrigin>());
        StopHost(network, made);
    }

    [Fact]
    public void LaserPopShotsOpenTheirBeamsToTheWidthOfTheirRange()
    {
        LoadRows("Boss_Test", "Skill_PopShots");
        var network = StartHost();
        var (boss, made) = LaserBossWith<Prototype.Boss.LaserBoss.Skill.LaserRandomPopShots>("Skill_PopShots", pop =>
        {
            Serialized(pop, "shotTransform", pop.transform);
            // An awaken-only skill, so only the awakened boss can pick it.
            pop.isAwakenOnlySkill = true;
        });
        boss.ForceAwaken(); // an awakened boss may fire them at any time
        EnterState(boss, AnimatorHash.Idle);
        // Waits up to 600 frames for the boss to start its ultimate attack. Then it reports the
        // attack state entered.
        for (var frame = 0; !boss.GetComponent<Animator>().GetBool(AnimatorHash.IsUltimateAttacking) && frame < 600; frame++) EngineDriver.Frame();
        EnterState(boss, AnimatorHash.Attack);
        EngineDriver.Run(70); // the first shots' 1-second warning, then the beams open

        // Only beams that can deal damage are checked, so those still in their warning are left
        // out.
        var beams = boss.GetComponentsInChildren<Prototype.Boss.LaserBoss.LaserOrigin>().Where(beam => beam.isCanDamage).ToArray();
        Assert.NotEmpty(beams);
        Assert.All(beams, beam => Assert.InRange(beam.width, 0.5f, 1f)); // the default width range
        StopHost(network, made);
    }
}
