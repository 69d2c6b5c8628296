/*
 * Regression tests run the game's Unity and Mirror code without a scene. Each test builds the
 * objects it needs, advances the engine with EngineDriver frames, and then asserts on the
 * resulting state. The two Field helpers read and write instance fields of any visibility, so
 * tests can set serialized references that are normally assigned in the editor. Rows swaps test
 * data tables into the Database for the length of a using scope. Host starts a Mirror host for
 * objects that must be networked; on dispose it destroys those objects and stops the host, so
 * later tests start without one.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Data;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

public class RegressionTests
{
    /// <summary>
    /// Covers instance fields of any visibility; static fields are excluded, so the tests that need
    /// one reflect on it directly.
    /// </summary>
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// Looks the field up on the runtime type only, so the field must be declared there: GetField
    /// with these flags does not return a base class's private fields.
    /// </summary>
    private static object Field(object target, string name) => target.GetType().GetField(name, Fields).GetValue(target);

    /// <summary>
    /// Unlike the getter, this walks up the base types until one declares the field, so private
    /// fields inherited from base classes can be set. If no type declares the name, the loop
    /// reaches a null type and throws.
    /// </summary>
    private static void Field(object target, string name, object value)
    {
        var type = target.GetType();
        while (type.GetField(name, Fields) == null) type = type.BaseType;
        type.GetField(name, Fields).SetValue(target, value);
    }

    /// <summary>Loads data rows (table full name, JSON rows) until disposed, then empties them and reloads the shipped sheets.</summary>
    private sealed class Rows : IDisposable
    {
        /// <summary>
        /// Each instance gets its own uniquely named temp directory, created when the instance is
        /// built, so successive Rows never read each other's files.
        /// </summary>
        private readonly string _directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "regression-rows-" + Guid.NewGuid())).FullName;
        /// <summary>
        /// Kept so Dispose overwrites exactly the tables the test wrote.
        /// </summary>
        private readonly string[] _tables;

        public Rows(params (string table, string rows)[] tables)
        {
            _tables = tables.Select(t => t.table).ToArray();
            foreach (var (table, rows) in tables) File.WriteAllText(Path.Combine(_directory, table + ".json"), rows);
            // Only the tables written above exist in this directory, so this load brings in just
            // the test rows.
            CyvaVan.Data.Database.Load(_directory);
        }

        public void Dispose()
        {
            foreach (var table in _tables) File.WriteAllText(Path.Combine(_directory, table + ".json"), "[]");
            CyvaVan.Data.Database.Load(_directory);
            // The shipped sheets load only after the blanked tables. The directory is deleted
            // last, because the first load still reads its files.
            CyvaVan.Data.Database.Load(CyvaVan.Data.Database.DefaultDirectory);
            Directory.Delete(_directory, true);
        }
    }

    private sealed class Host : IDisposable
    {
        private readonly NetworkManager _manager;
        private readonly Object[] _objects;

        public Host(params Object[] objects)
        {
            _objects = objects;
            _manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            // With no automatic player, StartHost brings up the server and its local client
            // without spawning a player object the test didn't ask for.
            _manager.autoCreatePlayer = false;
            _manager.StartHost();
        }

        public void Dispose()
        {
            // The owned objects go before StopHost, and one frame then runs because Object.Destroy
            // is deferred to the end of a frame; without it, the destroyed objects would still
            // exist when the next test starts.
            foreach (var o in _objects) Object.Destroy(o);
            _manager.StopHost();

            Object.Destroy(_manager.gameObject);
            EngineDriver.Frame();
        }
    }

    [Fact]
    public void ExpBetweenTwoRanksSpawnsMotesWorthTheWholeAmountThatFlyToThePlayerAndLevelItUpWithItsStats()
    {
        var prefab = Resources.Load<ExpMote>("Network/ExpMote"); // its rank sprites, each worth what ExpManager splits by
        prefab.gameObject.AddComponent<SpriteRenderer>();
        // 2 << i gives C = 2, B = 4, A = 8, S = 16 and O = 32.
        Field(prefab, "_expSprites", new[] { ABCRank.C, ABCRank.B, ABCRank.A, ABCRank.S, ABCRank.O }
            .Select((rank, i) => new ExpSprite { Rank = rank, ExpAmount = 2 << i, Sprites = new Sprite[5] }).ToArray());
        var playerPrefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(playerPrefab);
        var player = NetworkClient.localPlayer.GetComponent<Player>();
        var (level, exp, stats) = (player.PlayerLevel.Level, player.PlayerLevel.Exp, player.Stat);
        var before = (health: stats.MaxHealth.BaseValue, damage: stats.AttackDamage.BaseValue);
        var leveled = before;
        // Runs on every level-up, so after the run it holds the stats as they stood at the last
        // level gained.
        player.PlayerLevel.OnLevelUp += _ => leveled = (stats.MaxHealth.BaseValue, stats.AttackDamage.BaseValue); // before the level's stat roll lands

        ExpManager.Instance.SpawnExp(player.CenterPos, new ExpDropData(ABCRank.C, ABCRank.A, 20), player, 0.5f); // within its earn range
        ExpManager.Instance.SpawnExp(player.CenterPos, new ExpDropData(ABCRank.C, ABCRank.A, 5), player, 0.5f); // a rest of 1 pays no mote
        // Collected straight after spawning, while the motes are still listed as spawned, before
        // they fly to the player.
        var motes = NetworkServer.spawned.Values.Select(i => i.GetComponent<ExpMote>()).Where(m => m).ToArray();
        EngineDriver.Run(120); // till they land and fly to it

        // 20 between C and A splits into 8 + 8 + 4. 5 gives one mote of 4 and leaves 1, so there
        // are four motes, worth 24 in all.
        Assert.Equal(new[] { 8, 8, 4, 4 }, motes.Select(m => (int)Field(m, "_expAmount")).OrderDescending());
        // The rows of every level gained, looked up by level number; the range is empty when no
        // level was gained.
        var levels = Enumerable.Range(level + 1, player.PlayerLevel.Level - level).Select(l => CyvaVan.Data.Database.Search<Data.PlayerStats.PlayerStatPerLevel>($"{l}")).ToArray();
        // The 24 exp is accounted for as the need of each level crossed plus the change in the
        // leftover exp.
        Assert.Equal(24, levels.Sum(l => l.NeedExp) + player.PlayerLevel.Exp - exp);
        var count = CyvaVan.Data.Database.Search<Data.PlayerStats.PlayerCountStat>("1"); // out of the run's scene, the one-player row
        // Expected stats are the starting base values plus each gained level's increase, times the
        // one-player multiplier, compared against the values captured at the last level-up.
        Assert.Equal((before.health + levels.Sum(l => l.StatIncreasers[StatType.MaxHealth]) * count.HealthMultiplier,
            before.damage + levels.Sum(l => l.StatIncreasers[StatType.AttackDamage]) * count.AttackDamageMultiplier), leveled);
        Object.Destroy(prefab.gameObject);
        PlayerHost.Stop(network, playerPrefab);
    }

    [Fact]
    public void KnockbackResistanceScalesAHitsPushOnce()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        var player = NetworkClient.localPlayer.GetComponent<Player>();
        // A second player joins as the attacker, so the hit comes from another entity.
        var mate = PlayerHost.Join(network, 1);
        // A flat +0.25 resistance.
        player.Stat.KnockBackResistance.AddStatModifier(new StatModifierFix(player, 0.25f, StatOrderType.Plus));
        EngineDriver.Run(2);
        var start = player.transform.position;

        player.TakeDamage(new AttackEvent(mate, 1f, DamageType.Melee, Vector2.right, strength: 2f));
        EngineDriver.Run(60);

        // A strength-2 push scaled once by 1 − 0.25 moves 1.5. Scaling it twice would give 2 ×
        // 0.75 × 0.75 = 1.125.
        Assert.Equal(1.5f, player.transform.position.x - start.x, 3);
        start = player.transform.position;
        player.TakeDamage(new AttackEvent(mate, 1f, DamageType.Melee, Vector2.right, strength: 10f)); // a super knockback
        EngineDriver.Run(120);
        // 10 × 0.75 = 7.5. The longer run leaves the larger push time to finish.
        Assert.Equal(7.5f, player.transform.position.x - start.x, 3);
        PlayerHost.Stop(network, prefab);
    }

    [Fact]
    public void TheEndingDoorLeadsToTheEndingRoom()
    {
        var rooms = new Floor.RoomRatioController();

        // Get is only called after Initialize has filled the controller.
        rooms.Initialize();

        Assert.Equal("Room_Ending", rooms.Get("Door_Ending").Id);
    }

    [Fact]
    public void AnEnemyBossIsScaledByItsWaveRow()
    {
        // The boss's unscaled stats from its data row, the base the multipliers below apply to.
        var stats = CyvaVan.Data.Database.Search<Data.LivingEntity>("Entity_SnakeBoss_198").Stats;
        var day = new GameObject("DayCycle").AddComponent<DayCycleManager>();
        var waves = new GameObject("Waves").AddComponent<WaveManager>();
        waves.enabled = false; // no local player to start its days
        // Expected: MaxHealth × 2 from the entry at key 1, and AttackDamage × 1.5.
        Field(waves, "_waveInfos", new[] { new WaveInfo { Data = new Data.Waves.Wave { BossMaxHealthMultiplier = { [1] = 2f }, BossAttackDamageMultiplier = 1.5f } } });
        var prefab = new GameObject("Entity_SnakeBoss_198");
        // Inactive, so the components added below don't run Awake until a spawned copy is enabled.
        prefab.SetActive(false);
        // The Host starts after both managers exist, and destroys them with the prefab when the
        // test ends.
        using var host = new Host(day.gameObject, waves.gameObject, prefab);
        var entity = prefab.AddComponent<LivingEntity>();
        entity.SetId("Entity_SnakeBoss_198");
        entity.AdditiveCollider2Ds = new Collider2D[0];
        Field(entity, "spriteTransform", prefab.transform);
        foreach (var part in new[] { typeof(UnityEngine.Rendering.SortingGroup), typeof(Animator), typeof(Rigidbody2D), typeof(CustomNetworkAnimator), typeof(BossMove), typeof(BossWatch), typeof(SearchTarget) })
            prefab.AddComponent(part);

        // BossBase goes on last, after every part it works with; Get then spawns a networked copy.
        var spawned = NetworkPoolManager.Get(prefab.AddComponent<BossBase>(), Vector3.zero, Quaternion.identity);
        EngineDriver.Frame();

        Assert.Equal((stats[StatType.MaxHealth] * 2, stats[StatType.AttackDamage] * 1.5f), (spawned.CurrentEntity.Stat.MaxHealth.Value, spawned.CurrentEntity.Stat.AttackDamage.Value));
        Object.Destroy(spawned.gameObject);
    }

    [Fact]
    public void AKeyboardAttackRebindToJAttacksAndSurvivesSaveAndReload()
    {
        var element = Setting.Settings.KeyboardControl.KeyBinding.Combat.Attack;
        var row = new GameObject("row");
        // Kept inactive so the UI component doesn't wake before its label and value text are set
        // and Initialize has run.
        row.SetActive(false);
        var ui = row.AddComponent<Setting.ControlSettingElementUI>();
        var label = new GameObject("label");
        label.transform.SetParent(row.transform);
        label.AddComponent<TMPro.TextMeshProUGUI>();
        Field(ui, "label", label.AddComponent<LanguageText>());
        Field(ui, "valueText", row.AddComponent<TMPro.TextMeshProUGUI>());
        ui.Initialize(element);
        row.SetActive(true);
        var j = (UnityEngine.InputSystem.Controls.KeyControl)Keyboard.current["j"];

        // The click starts listening for a key; J is then pressed for one frame and released.
        UnityEngine.EventSystems.ExecuteEvents.Execute(row, new UnityEngine.EventSystems.PointerEventData(null), UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
        j.SetValue(1f);
        EngineDriver.Frame();
        j.SetValue(0f);
        EngineDriver.Run(20); // its wait for the press to end, then it saves
        // The Player map must be enabled for its Attack action to react to J.
        Controls.Instance.Player.Enable();
        j.SetValue(1f);
        // Processes the queued key state, so WasPressedThisFrame sees this press.
        InputSystem.Update();
        Assert.True(Controls.Instance.Player.Attack.WasPressedThisFrame());
        j.SetValue(0f);
        Setting.Settings.Save();
        // After the save, the live binding is reset and the settings are reloaded, so J can only
        // come back from what was saved.
        element.Reset();
        Setting.Settings.Reload();
        // A fresh Controls instance stands in for a new run and reads the saved overrides from
        // PlayerPrefs under the element's key.
        using var nextRun = new Controls();
        nextRun.Player.Attack.LoadBindingOverridesFromJson(PlayerPrefs.GetString(element.NameID));

        Assert.Equal("/Keyboard/j", Controls.Instance.Player.Attack.bindings[0].effectivePath);
        Assert.Equal("/Keyboard/j", nextRun.Player.Attack.bindings[0].effectivePath);
        // Resets the binding and saves again, so later tests and runs keep the default attack key.
        Controls.Instance.Disable();
        element.Reset();
        Setting.Settings.Save();
        Object.Destroy(row);
        EngineDriver.Frame();
    }

    [Fact]
    public void AHostedPublicRoomIsListed()
    {
        if (Steam.SteamManager.IsExist) // an earlier test's, its lobby service still calling that test's network managers
        {
            Steam.SteamManager.Instance.LobbyService.Dispose();
            Object.Destroy(Steam.SteamManager.Instance.gameObject);
            EngineDriver.Frame();
        }
        var steam = Steam.SteamManager.Instance;
        EngineDriver.Frame(); // its Start signs in and makes the lobby service
        var manager = new GameObject("NetworkManager").AddComponent<CustomNetworkManager>();
        manager.autoCreatePlayer = false;
        EngineDriver.Frame(); // its Start listens to the lobby service
        var service = steam.LobbyService;

        // The returned task is discarded; the frames that follow let it finish.
        _ = service.HostLobby(new Steam.LobbyHostOptions { IsPublic = true });
        EngineDriver.Run(5);
        Steam.SteamLobby[] listed = null;
        // listed stays null unless the lookup completes within the frames run below.
        Cysharp.Threading.Tasks.UniTask.Void(async () => listed = await Steam.LobbyService.GetLobbiesAsync());
        EngineDriver.Run(5);

        Assert.True(NetworkServer.active);
        // Exactly one lobby is listed, and it is the one just hosted.
        Assert.Equal(new[] { service.CurrentLobby.Id }, listed.Select(l => l.Id));
        // The host stops before its lobby service is disposed, and the objects are destroyed last.
        manager.StopHost();
        service.Dispose();
        Object.Destroy(manager.gameObject);
        Object.Destroy(steam.gameObject);
        EngineDriver.Frame();
    }

    [Fact]
    public void LeftoverBadgeSlotsWithNoWeightLeftAreFilledUniformly()
    {
        var ids = new[] { "Badge_IncreaseAttackDamage", "Badge_IncreaseMaxHealth", "Badge_IncreaseMeleeDamage" };
        // weights that leave the other two badges none
        using var rows = new Rows(("Data.Badges.BadgePercent", $"[{{\"Id\":\"0\",\"Badge\":{{\"{ids[0]}\":1}}}}]"),
            ("Data.Badges.BadgeLevelPercent", "[{\"Id\":\"0\",\"BadgeLevel\":{\"1\":1}}]"));
        var go = new GameObject("Badges");
        var holder = go.AddComponent<BadgeHolder>();
        foreach (var badge in new Badge[] { go.AddComponent<Badges.IncreaseAttackDamage>(), go.AddComponent<Badges.IncreaseMaxHealth>(), go.AddComponent<Badges.IncreaseMeleeDamage>() })
            holder.AddBadge(badge);

        // Takes the second of two draws, 50 times over, keeping the distinct ids in sorted order.
        var second = Enumerable.Range(0, 50).Select(_ => holder.GetRandomBadges(2)[1].UpgradeId).Distinct().OrderBy(id => id);

        // Both leftover badges must show up. If the fill were uniform, the chance of missing one
        // in 50 draws would be 2 × 0.5^50. Sorted, IncreaseMaxHealth comes before
        // IncreaseMeleeDamage, matching ids.Skip(1).
        Assert.Equal(ids.Skip(1), second);
        Object.Destroy(go);
        EngineDriver.Frame();
    }

    [Fact]
    public void AnOreCollectorSpawnedFromItsPrefabStartsASessionOnItsDetectorsCopy()
    {
        var prefab = new GameObject("VendingMachine"); // the ore slot of a vending machine or a merchant
        prefab.SetActive(false);
        var detector = new GameObject("Detector").AddComponent<CircleDetector>();
        detector.transform.SetParent(prefab.transform);
        // The reference points at the prefab's own child. Unity remaps it to the copy's child when
        // the prefab is instantiated, which is what the session is expected to use.
        Field(prefab.AddComponent<ItemDetector.OreCollector>(), "circleDetector", detector);
        using var host = new Host(prefab);
        var machine = NetworkPoolManager.Get(prefab.GetComponent<ItemDetector.OreCollector>(), Vector3.zero, Quaternion.identity);
        var filterUpdates = 0;
        // The listener is counted on the spawned copy's detector, not the prefab's.
        machine.Detector.OnFilterUpdated.AddListener(() => filterUpdates++);

        machine.StartSession(3);

        Assert.Equal(3, machine.NeededAmount);
        Assert.Equal(new[] { "Item_OreItem" }, machine.Detector.Id.Value);
        // The session updates the filter exactly once.
        Assert.Equal(1, filterUpdates);
        Object.Destroy(machine.gameObject);
    }

    [Fact]
    public void AMonsterWithAWeaponDropTableDiesAndDropsItsWeapon()
    {
        // MaxHealth 1, so the 10-damage hit below kills it.
        const string monster = "{\"Id\":\"Monster_Slip\",\"EntityType\":\"Monster\",\"TeamType\":\"Monster\",\"Stats\":{\"MaxHealth\":1}}";
        // a test-only monster whose table surely drops its one weapon (the shipped tables drop one at random)
        using var rows = new Rows(("Data.Entity", $"[{monster}]"), ("Data.LivingEntity", $"[{monster}]"), ("Data.MonsterEntity", $"[{monster}]"),
            ("Data.EntityDropTable", "[{\"Id\":\"Monster_Slip\",\"DropItems\":[],\"DropItemTraits\":[],\"DropRatios\":[],\"DropWeaponItemCount\":{\"x\":1,\"y\":1},\"DropWeaponRank\":\"C\",\"WeaponDropRate\":1}]"),
            ("Data.Weapons.Weapon", "[{\"Id\":\"Item_Slip\",\"Rank\":\"Common\"}]"), ("Data.Items.Item", "[{\"Id\":\"Item_Slip\",\"Prefab\":\"Item_Slip\"}]"));
        // As a new scene does (GlobalEvent drops its listeners): an earlier test's wave runner may still count spawned monsters.
        typeof(GlobalEvent).GetField("OnSpawnedLivingEntityEvent", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        // Loaded by the name given in the item row's Prefab field. The Item component is added to
        // that loaded prefab, and the Host destroys it afterward.
        var weapon = Resources.Load<GameObject>("Item_Slip").AddComponent<Item>(); // the weapon's prefab
        weapon.itemSpriteTransform = weapon.transform;
        var managers = new GameObject("Managers");
        var prefab = new GameObject("Monster_Slip");
        prefab.SetActive(false);
        using var host = new Host(managers, prefab, weapon.gameObject);
        managers.AddComponent<LivingEntityManager>();
        managers.AddComponent<ItemManager>();
        // The managers must be spawned on the server before any entity that uses them.
        NetworkServer.Spawn(managers);
        var entity = prefab.AddComponent<LivingEntity>();
        entity.SetId("Monster_Slip");
        entity.AdditiveCollider2Ds = new Collider2D[0];
        Field(entity, "spriteTransform", prefab.transform);
        prefab.AddComponent<LivingEntityDropTable>();
        // Two copies of the same monster: one to die, and one at Vector3.one to be credited with
        // the kill.
        var (slain, slayer) = (NetworkPoolManager.Get(entity, Vector3.zero, Quaternion.identity), NetworkPoolManager.Get(entity, Vector3.one, Quaternion.identity));
        EngineDriver.Frame();
        var died = 0;
        slain.OnLivingEntityDead += _ => died++;

        slain.TakeDamage(new AttackEvent(slayer, 10f));

        // The death event fires exactly once for the single hit.
        Assert.Equal(1, died);
        // The dropped weapon must exist as a spawned network object on the server.
        Assert.Contains(NetworkServer.spawned.Values, i => i.GetComponent<Item>() is { } item && item.id == "Item_Slip");
    }

    [Fact]
    public void ASuperKnockbackIntoAWallStopsAtItAndReboundsAlongThePush()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        var player = NetworkClient.localPlayer.GetComponent<Player>();
        var mate = PlayerHost.Join(network, 1);
        Field(player.GetComponent<PlayerMove>(), "knockBackLayerMask", (LayerMask)LayerMask.GetMask("Wall")); // as the prefab holds it
        EngineDriver.Run(2);
        var start = player.transform.position;
        var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Wall") }.AddComponent<BoxCollider2D>();
        // One unit wide and ten tall, so the push meets its flat left face head-on.
        wall.size = new Vector2(1f, 10f);
        wall.transform.position = start + new Vector3(3.5f, 0f, 0f); // its face 3 to the right, within the push

        player.TakeDamage(new AttackEvent(mate, 1f, DamageType.Melee, Vector2.right, strength: 10f)); // a super knockback
        EngineDriver.Run(120);

        Assert.Equal(0f, player.transform.position.y - start.y, 3); // on the line it was pushed along
        Assert.Equal(2f, player.transform.position.x - start.x, 3); // one unit back off the wall
        Object.Destroy(wall.gameObject);
        PlayerHost.Stop(network, prefab);
    }

    [Fact]
    public void AMonsterSlowedAndFatiguedThenFrozenMovesAndAttacksAtFullSpeedOnceAllEnd()
    {
        var managers = new GameObject("Managers");
        using var host = new Host(managers);
        foreach (var manager in new[] { typeof(LivingEntityManager), typeof(LastingEffects.LastingEffectManager), typeof(EffectManager) })
            managers.AddComponent(manager);
        NetworkServer.Spawn(managers);
        var prefab = BossesTests.LivingPrefab("Entity_MeleeMonster_03"); // a shipped monster row
        var monster = NetworkPoolManager.Get(prefab.GetComponent<LivingEntity>(), Vector3.zero, Quaternion.identity);
        EngineDriver.Run(2); // the host's client starts it; its stats take effect in the next frame
        // Baseline speeds read after the stats have taken effect; the final checks compare exactly
        // against these.
        var (speed, attackSpeed) = (monster.Stat.MoveSpeed.Value, monster.Stat.AttackSpeed.Value);
        var freeze = new LastingEffects.FreezeEffect(null);
        // A 0.25 slow and a 0.25 fatigue, each for 2 s, are added before the freeze.
        monster.LastingEffectHolder.Add(new LastingEffects.SlowEffect(null, 0.25f, 2f));
        monster.LastingEffectHolder.Add(new LastingEffects.FatigueEffect(null, 0.25f, 2f));
        monster.LastingEffectHolder.Add(freeze);

        EngineDriver.Run(20); // the slow and the fatigue run out under the freeze
        monster.LastingEffectHolder.Remove(freeze);

        // Once every effect has ended, both speeds must match the baseline exactly, with no
        // leftover modifier.
        Assert.Equal(speed, monster.Stat.MoveSpeed.Value);
        Assert.Equal(attackSpeed, monster.Stat.AttackSpeed.Value);
        Object.Destroy(monster.gameObject);
        Object.Destroy(prefab);
    }

    [Fact]
    public void ATeamKickMonsterSetOnMonstersTargetsAMonsterAwayFromThePlayer()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        var player = NetworkClient.localPlayer.GetComponent<Player>();
        // Two copies of the same shipped monster; only the first carries TeamKickEnemy.
        var prefabs = new[] { PlayerTests.MonsterPrefab("Entity_MeleeMonster_03", typeof(TeamKickEnemy)), PlayerTests.MonsterPrefab("Entity_MeleeMonster_03") };
        var (kicker, other) = (Object.Instantiate(prefabs[0]), Object.Instantiate(prefabs[1]));
        kicker.transform.position = player.transform.position + new Vector3(1, 0, 0);
        other.transform.position = player.transform.position + new Vector3(6, 0, 0); // 3 to 16 from the player
        foreach (var monster in new[] { kicker, other })
        {
            monster.SetActive(true);
            NetworkServer.Spawn(monster);
        }
        EngineDriver.Run(2);
        kicker.GetComponent<LivingEntity>().AttackTargets |= EntityType.Monster; // turned on monsters, as necromancy turns a monster

        EngineDriver.Run(40); // its target search runs every half second

        // The kicker must pick the other monster, not the nearby player.
        Assert.Equal(other.GetComponent<LivingEntity>(), kicker.GetComponent<SearchTarget>().TargetEntity);
        foreach (var o in prefabs.Append(kicker).Append(other)) Object.Destroy(o);
        PlayerHost.Stop(network, prefab);
    }

    [Fact]
    public void AnEffectToldToLastUntilItsParticlesDieAndThenGivenADurationPlaysForThatDuration()
    {
        var manager = new GameObject("Managers").AddComponent<EffectManager>();
        var prefab = new GameObject("AuraEffect", typeof(ParticleSystem)); // a looping effect, which no timer ends
        prefab.SetActive(false);
        prefab.AddComponent<Effect>();
        var effect = manager.CreateEffect(prefab, Vector3.zero, Quaternion.identity);
        var particles = effect.GetComponent<ParticleSystem>();

        effect.SetDuration(0f); // until its particles die out
        EngineDriver.Frame();
        // A later duration must replace the until-particles-die mode set above.
        effect.SetDuration(3f);
        EngineDriver.Run(120); // 2 s

        // At 2 s the 3 s duration hasn't run out, so the effect still emits; at 3.5 s it must have
        // stopped.
        Assert.True(particles.isEmitting);
        EngineDriver.Run(90); // past its 3 s
        Assert.False(particles.isEmitting);
        foreach (var o in new Object[] { manager.gameObject, prefab, effect.gameObject }) Object.Destroy(o);
        EngineDriver.Frame();
    }

    [Fact]
    public void AnEffectMadeEndlessOnceEndsAgainWhenTakenFromThePoolOnceMore()
    {
        var manager = new GameObject("Managers").AddComponent<EffectManager>();
        var prefab = new GameObject("ReadyEffect", typeof(UnityEngine.VFX.VisualEffect)); // a non-looping effect, which lasts 1 s
        prefab.SetActive(false);
        prefab.AddComponent<Effect>();
        var effect = manager.CreateEffect(prefab, Vector3.zero, Quaternion.identity);
        effect.SetDuration(float.PositiveInfinity); // as Ready does, until disposed
        // Returns the effect to the pool, so the next CreateEffect can reuse it.
        effect.Dispose();

        // The pool hands back the same instance.
        Assert.Same(effect, manager.CreateEffect(prefab, Vector3.zero, Quaternion.identity));
        EngineDriver.Run(90); // 1.5 s

        // After 1.5 s, past its 1 s, the reused effect is back in the pool, so the endless
        // duration did not carry over to the next use.
        Assert.True(PoolManager.IsPooled(effect));
        foreach (var o in new Object[] { manager.gameObject, prefab, effect.gameObject }) Object.Destroy(o);
        EngineDriver.Frame();
    }

    [Fact]
    public void ADestroyedMonstersLastingEffectsNoLongerListenForSceneUnloads()
    {
        var managers = new GameObject("Managers");
        using var host = new Host(managers);
        managers.AddComponent<LivingEntityManager>();
        NetworkServer.Spawn(managers);
        var prefab = BossesTests.LivingPrefab("Entity_MeleeMonster_03"); // a shipped monster row
        var monster = NetworkPoolManager.Get(prefab.GetComponent<LivingEntity>(), Vector3.zero, Quaternion.identity);
        EngineDriver.Run(2);
        var holder = monster.LastingEffectHolder;

        Object.Destroy(monster.gameObject);
        // The frame lets the deferred destroy take effect.
        EngineDriver.Frame();

        // Reads the private static event field behind SceneManager.sceneUnloaded. It is null when
        // nothing listens, hence the fallback to an empty array below.
        var unloaded = (Delegate)typeof(UnityEngine.SceneManagement.SceneManager).GetField("sceneUnloaded", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        // The holder of the destroyed monster must not be the target of any remaining listener.
        Assert.DoesNotContain(holder, unloaded?.GetInvocationList().Select(d => d.Target) ?? Array.Empty<object>());
        Object.Destroy(prefab);
    }
}
