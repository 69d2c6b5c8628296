using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The player as the game makes it: a prefab holding the player's real components, added through
/// CustomNetworkManager.OnServerAddPlayer on a host whose scene holds what the player reaches. Another
/// player (a client that joined, or a bot) is added with Join.
/// </summary>
public static class PlayerHost
{
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly List<GameObject> Scene = new();
    private static readonly Dictionary<string, List<string>> LoadedRows = new();
    private static readonly HashSet<TextType> AddedPresets = new();

    /// <summary>Sets a serialized field as the prefab holds it.</summary>
    public static void Serialized(object target, string field, object value)
    {
        var type = target.GetType();
        while (type.GetField(field, Fields) == null) type = type.BaseType;
        type.GetField(field, Fields).SetValue(target, value);
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition = default)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    /// <summary>
    /// The player prefab (inactive, as a prefab asset is). Its drawn body ("Sprite") is what the scale
    /// controller mirrors and a throw arcs; unmirrored it faces left, so the aiming centre's forward is its -x,
    /// along which the muzzle ("Shot", turned round) points.
    /// </summary>
    public static GameObject Prefab(string name = "Player")
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("Player");
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<Rigidbody2D>().gravityScale = 0;
        var collider = go.AddComponent<CircleCollider2D>();
        collider.radius = 0.3f;
        var sprite = Child(go.transform, "Sprite");
        var center = Child(sprite, "Center", new Vector3(0, 0.3f, 0));
        Child(go.transform, "Foot").gameObject.AddComponent<PlayerFoot>();
        Child(go.transform, "Visual").gameObject.AddComponent<VisualController>();
        Child(go.transform, "ThrowPreview").gameObject.AddComponent<ThrowPreview>();

        Serialized(go.AddComponent<PlayerScaleController>(), "scaleTransform", sprite); // before Player, which requires a scale controller
        var player = go.AddComponent<Player>();
        player.SetId("Entity_Player");
        (player.rootCollider2D, player.AdditiveCollider2Ds, player.Center) = (collider, new Collider2D[0], center);
        Serialized(player, "spriteTransform", sprite);
        Serialized(player, "rootCollider", collider);
        Serialized(player, "tombstonePrefab", TombstonePrefab());
        var item = go.AddComponent<Item>(); // a player is held and thrown like an item
        (item.id, item.isPlayerItem, item.itemSpriteTransform) = ("Entity_Player", true, sprite);
        go.AddComponent<ItemEventBehaviour>();

        var controller = go.AddComponent<PlayerObjectController>();
        Serialized(controller, "playerColors", new[] { Color.white, Color.red, Color.blue, Color.green });
        Serialized(controller, "playerMinimapIconPath", new[] { "Icon0", "Icon1", "Icon2", "Icon3" });
        Serialized(controller, "playerNameText", Child(go.transform, "Name").gameObject.AddComponent<TMPro.TextMeshProUGUI>());
        Serialized(controller, "playerLevelSprite", Child(go.transform, "Level").gameObject.AddComponent<UnityEngine.UI.Image>());
        Serialized(controller, "_watchingDirectionUI", Child(go.transform, "WatchingDirection").gameObject.AddComponent<WatchingDirectionUI>());
        foreach (var part in new[]
                 {
                     typeof(PlayerStatStorage), typeof(Traits.TraitHolder), typeof(PlayerLevel), typeof(PlayerConditionController),
                     typeof(PlayerWatching), typeof(PastPositionCollector), typeof(ItemHolder), typeof(PlayerItemHolderController),
                     typeof(PlayerReload), typeof(PlayerThrow), typeof(PlayerEat), typeof(WeaponHandler), typeof(WeaponEffectHandler),
                     typeof(PlayerWeaponScaleController), typeof(PlayerMove), typeof(PlayerKick), typeof(PlayerRoll), typeof(PlayerWriggle),
                     typeof(PlayerDance), typeof(PlayerInput), typeof(PlayerController),
                 })
            go.AddComponent(part); // PlayerAttack comes with WeaponHandler, PlayerAnimation and PlayerArcAttack with it
        Serialized(go.GetComponent<PlayerLevel>(), "levelUpEffect", Child(go.transform, "LevelUpEffect").gameObject);
        Serialized(go.GetComponent<PlayerItemHolderController>(), "targetSpriteAura", Child(go.transform, "Aura").gameObject.AddComponent<TargetSpriteAura>());
        Serialized(go.GetComponent<PlayerEat>(), "eatHandSpriteRenderer", Child(center, "EatHand").gameObject.AddComponent<SpriteRenderer>());
        Serialized(go.GetComponent<PlayerRoll>(), "rootCollider2D", collider);
        Serialized(go.GetComponent<PlayerWatching>(), "mousePosTransform", Child(go.transform, "MousePos").gameObject.AddComponent<NetworkTransformUnreliable>());
        Serialized(go.GetComponent<PlayerWatching>(), "playerTransform", sprite);
        go.GetComponent<ItemHolder>().HoldParent = Child(center, "Hold", new Vector3(-0.3f, 0.1f, 0));
        SpriteRenderer Renderer(Transform at)
        {
            var renderer = at.gameObject.AddComponent<SpriteRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
            return renderer;
        }
        var weapons = go.GetComponent<WeaponHandler>();
        Serialized(weapons, "weaponSpriteRenderer", Renderer(Child(center, "Weapon", new Vector3(-0.2f, 0, 0))));
        Serialized(weapons, "weapon2SpriteRenderer", Renderer(Child(center, "Weapon2", new Vector3(0.2f, 0, 0))));

        var attack = go.GetComponent<PlayerAttack>();
        attack.shotTransform = Child(center, "Shot");
        attack.shotTransform.localRotation = Quaternion.Euler(0, 0, 180);
        (attack.shellTransform, attack.magTransform) = (Child(center, "Shell"), Child(center, "Mag"));
        (attack.handTransform, attack.leftHandTransform) = (Child(center, "RightHand"), Child(center, "LeftHand"));
        Serialized(weapons, "handLeft", attack.leftHandTransform);
        var animation = go.GetComponent<PlayerAnimation>();
        animation.playerAnimator = go.AddComponent<Animator>();
        go.AddComponent<CustomNetworkAnimator>();
        var hand = Child(center, "HandAnimator").gameObject;
        animation.handAnimator = hand.AddComponent<Animator>();
        hand.AddComponent<CustomNetworkAnimator>();
        animation.handAnimator.runtimeAnimatorController = AttackAnimator(new AnimatorOverrideController());
        Serialized(animation, "dustEffect", Child(go.transform, "Dust").gameObject.AddComponent<ParticleSystem>());
        return go;
    }

    /// <summary>A hand animator whose "Attack 1" clip is overridden, as PlayerAnimation reads it.</summary>
    private static AnimatorOverrideController AttackAnimator(AnimatorOverrideController controller)
    {
        var clip = new AnimationClip { name = "Punch", length = 0.5f };
        controller.animationClips = new[] { clip };
        controller.ApplyOverrides(new[] { new KeyValuePair<AnimationClip, AnimationClip>(new AnimationClip { name = "Attack 1" }, clip) });
        return controller;
    }

    /// <summary>The tombstone a dead player leaves: an item a team mate eats to revive it.</summary>
    private static Tombstone TombstonePrefab()
    {
        var go = new GameObject("Tombstone");
        go.SetActive(false);
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<CircleCollider2D>().radius = 0.3f;
        var sprite = Child(go.transform, "Sprite");
        var item = go.AddComponent<Item>();
        (item.id, item.itemSpriteTransform, item.ItemSprite) = ("Item_Tombstone", sprite, sprite.gameObject.AddComponent<SpriteRenderer>());
        sprite.gameObject.AddComponent<Animator>();
        sprite.gameObject.AddComponent<CustomNetworkAnimator>();
        go.AddComponent<InstantTraitSelector>();
        var blackHole = Child(go.transform, "BlackHole").gameObject.AddComponent<Traits.BlackHole>();
        var tombstone = go.AddComponent<Tombstone>();
        Serialized(tombstone, "tombstoneSpritesIds", new[] { "Tomb0", "Tomb1", "Tomb2", "Tomb3" });
        Serialized(tombstone, "playerNameText", Child(go.transform, "Name").gameObject.AddComponent<LanguageText>());
        Serialized(tombstone, "blackHole", blackHole);
        Serialized(go.AddComponent<TombstoneItemEvent>(), "_blackHole", blackHole);
        return tombstone;
    }

    /// <summary>
    /// Adds rows (JSON objects) to a data table, which then holds the rows added since Stop instead of the
    /// shipped ones.
    /// </summary>
    public static void Rows(string table, params string[] rows)
    {
        if (!LoadedRows.TryGetValue(table, out var all)) LoadedRows[table] = all = new List<string>();
        all.AddRange(rows);
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "player-rows-" + Guid.NewGuid())).FullName;
        File.WriteAllText(Path.Combine(directory, table + ".json"), "[" + string.Join(",", all) + "]");
        Database.Load(directory);
        Directory.Delete(directory, true);
    }

    // The rows of the player and its bare hand, until the sheets ship.
    private static void PlayerRows()
    {
        const string player = "{\"Id\":\"Entity_Player\",\"EntityType\":\"Player\",\"TeamType\":\"Player\",\"AttackTargets\":\"Monster\",\"Stats\":" +
                              "{\"MaxHealth\":100,\"MoveSpeed\":4,\"AttackDamage\":10,\"AttackSpeed\":1,\"AttackRange\":1,\"Armor\":20,\"KnockbackResistance\":0}}";
        Rows("Data.Entity", player);
        Rows("Data.LivingEntity", player);
        Rows("Data.PlayerStats.PlayerStat", "{\"Id\":\"Default\",\"RollDistance\":1,\"MaxRollDistance\":2,\"RollDuration\":0.3,\"RollCoolTime\":0.5," +
                                            "\"MinThrowRange\":1,\"MaxThrowRange\":10,\"ThrowCoolTime\":0.2,\"KickCoolTime\":0.5,\"KickPower\":3,\"KickDamage\":5," +
                                            "\"MaxKickAttackableCount\":3,\"MinCriticalDamage\":1.5,\"MaxCriticalDamage\":2,\"HealRatioOnRevive\":0.5}");
        Rows("Data.Items.Item", "{\"Id\":\"Entity_Player\",\"Type\":\"Player\",\"Icon\":\"\"}", "{\"Id\":\"Item_Hand\",\"Type\":\"Weapon\",\"Icon\":\"\"}",
            "{\"Id\":\"Item_Tombstone\",\"Type\":\"Normal\",\"Icon\":\"\",\"Interaction\":{\"IsEatable\":true}}");
        Rows("Data.Weapons.Weapon", "{\"Id\":\"Item_Hand\",\"Type\":\"Fist\",\"EquipmentImage\":\"\",\"AnimatorOverrideController\":\"HandAnimator\"," +
                                    "\"Stat\":{\"AttackRange\":1.5,\"AttackArc\":120,\"Stats\":{\"WeaponHardness\":{}}}}");
    }

    /// <summary>Starts a host whose own player is made from the prefab, in a scene with what the player reaches.</summary>
    public static CustomNetworkManager Start(GameObject prefab)
    {
        EngineDriver.Boot(typeof(PlayerHost).Assembly); // play mode: the test assembly has nothing to boot
        PlayerRows();
        var managers = new GameObject("Managers"); // network singletons, spawned as scene objects with the host
        foreach (var manager in new[] { typeof(LivingEntityManager), typeof(NetworkStatManager), typeof(BulletManager), typeof(EffectManager), typeof(LastingEffects.LastingEffectManager) })
            managers.AddComponent(manager);
        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        (camera.orthographic, camera.transform.position) = (true, new Vector3(0, 0, -10));
        var follow = new GameObject("CinemachineCamera");
        follow.SetActive(false);
        follow.AddComponent<Unity.Cinemachine.CinemachineCamera>();
        follow.AddComponent<Unity.Cinemachine.CinemachinePositionComposer>();
        follow.AddComponent<global::CinemachineCamera>();
        follow.SetActive(true);
        var bound = new GameObject("WorldBound") { tag = "WorldBound" }.AddComponent<BoxCollider2D>(); // the arena
        (bound.size, bound.isTrigger) = (new Vector2(80, 80), true);
        Scene.AddRange(new[] { managers, camera.gameObject, follow, bound.gameObject, new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem)) });
        var hand = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("Item_Hand").WaitForCompletion(); // the bare hand's prefab
        if (!hand.GetComponent<Items.Punch>())
        {
            hand.AddComponent<Items.Punch>();
            AttackAnimator(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<AnimatorOverrideController>("HandAnimator").WaitForCompletion());
        }
        var spot = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>("ThrowPreviewCircle_Prefab").WaitForCompletion();
        if (!spot.GetComponent<SpriteRenderer>()) spot.AddComponent<SpriteRenderer>();
        // The display text presets, which the engine stand-in's Resources.LoadAll does not give yet (a hit shows its damage).
        foreach (TextType type in Enum.GetValues(typeof(TextType)))
            if (!Presets.ContainsKey(type) && AddedPresets.Add(type))
                Presets[type] = ScriptableObject.CreateInstance<DisplayTextPresets.UpFadeTextPreset>();

        var network = new GameObject("NetworkManager").AddComponent<CustomNetworkManager>();
        network.playerPrefab = prefab;
        EngineDriver.Run(2); // Steam starts
        network.StartHost();
        EngineDriver.Frame(); // the host's client has its player
        return network;
    }

    private static Dictionary<TextType, DisplayTextPresets.DisplayTextPreset> Presets =>
        (Dictionary<TextType, DisplayTextPresets.DisplayTextPreset>)typeof(DisplayTextUtility).GetField("_presetDict", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>Adds the player of another connection, as the server does for a client that joined.</summary>
    public static Player Join(CustomNetworkManager network, int connectionId)
    {
        var connection = NetworkServer.connections[connectionId] = new NetworkConnectionToClient(connectionId, (76561190000000000 + (ulong)connectionId).ToString());
        network.OnServerAddPlayer(connection);
        return connection.identity.GetComponent<Player>();
    }

    /// <summary>Stops the host and clears the scene, the rows and the presets Start added.</summary>
    public static void Stop(CustomNetworkManager network, GameObject prefab)
    {
        network.StopHost();
        Object.Destroy(network.gameObject);
        Object.Destroy(prefab);
        foreach (var go in Scene) Object.Destroy(go);
        Scene.Clear();
        foreach (var type in AddedPresets) Presets.Remove(type);
        AddedPresets.Clear();
        LoadedRows.Clear();
        Database.Load(Database.DefaultDirectory);
        EngineDriver.Run(2); // what waited on the player ends with it
    }
}

public class PlayerTests
{
    private static void Press(string key, int frames)
    {
        var control = (UnityEngine.InputSystem.Controls.KeyControl)Keyboard.current[key];
        control.SetValue(1);
        EngineDriver.Run(2);
        control.SetValue(0);
        EngineDriver.Run(frames);
    }

    [Fact]
    public void TheLocalPlayerMovesAndRollsByKeysAndAJoinedPlayerStaysRemote()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        Controls.Instance.Player.Enable(); // as the game does on entering a player scene
        try
        {
            var player = NetworkClient.localPlayer.GetComponent<Player>();
            var mate = PlayerHost.Join(network, 1);
            mate.transform.position = new Vector3(0, -5, 0);
            EngineDriver.Frame();
            Assert.Equal((PlayerType.Local, PlayerType.Remote), (player.PlayerController.PlayerType, mate.PlayerController.PlayerType));

            var d = (UnityEngine.InputSystem.Controls.KeyControl)Keyboard.current["d"];
            d.SetValue(1);
            EngineDriver.Run(30); // half a second at MoveSpeed 4
            d.SetValue(0);
            EngineDriver.Frame();
            Assert.Equal((2f, 0f), (MathF.Round(player.transform.position.x, 3), MathF.Round(player.transform.position.y, 3)));
            Press("space", 30); // RollDistance 1 × min(MoveSpeed / 2, MaxRollDistance 2)
            Assert.Equal(2f, Mathf.Abs(player.transform.position.x - 2), 2);
        }
        finally
        {
            Controls.Instance.Player.Disable();
            PlayerHost.Stop(network, prefab);
        }
    }

    /// <summary>A melee wave monster's prefab (inactive): it chases its target and swings an arc at it.</summary>
    private static GameObject MonsterPrefab(string id)
    {
        var go = new GameObject(id);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("Monster");
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<CircleCollider2D>().radius = 0.4f;
        go.AddComponent<Rigidbody2D>().gravityScale = 0;
        var sprite = new GameObject("Sprite", typeof(Animator), typeof(CustomNetworkAnimator), typeof(EnemyAnimationTrigger));
        sprite.transform.SetParent(go.transform, false);
        var entity = go.AddComponent<LivingEntity>();
        entity.SetId(id);
        entity.AdditiveCollider2Ds = new Collider2D[0];
        PlayerHost.Serialized(entity, "spriteTransform", sprite.transform);
        foreach (var part in new[] { typeof(Movements.Chase), typeof(SearchTarget), typeof(Attacks.MonsterArcAttack), typeof(EnemyAnimation), typeof(Movements.FlipByAgent), typeof(Enemy) })
            go.AddComponent(part);
        PlayerHost.Serialized(go.GetComponent<Attacks.MonsterArcAttack>(), "_targetType", EntityType.Player);
        return go;
    }

    [Fact]
    public void AWavesMonsterWalksToThePlayerAndHitsItAgainAndAgainForItsDamageLessArmour()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        const string slime = "{\"Id\":\"Entity_Slime\",\"EntityType\":\"Monster\",\"TeamType\":\"Monster\",\"AttackTargets\":\"Player\",\"AttackScale\":1," +
                             "\"AttackValue\":120,\"Stats\":{\"MaxHealth\":100,\"MoveSpeed\":2,\"AttackDamage\":5,\"AttackSpeed\":1,\"KnockbackPower\":0}}";
        foreach (var table in new[] { "Data.Entity", "Data.LivingEntity", "Data.MonsterEntity" }) PlayerHost.Rows(table, slime); // until the sheets ship
        var monsterPrefab = MonsterPrefab("Entity_Slime");
        var goal = new GameObject("Goal"); // the wave's goal text
        goal.SetActive(false);
        var goalUI = goal.AddComponent<UI.Clock.GoalUI>();
        PlayerHost.Serialized(goalUI, "goalText", goal.AddComponent<LanguageText>());
        PlayerHost.Serialized(goalUI, "goalTarget", goal.AddComponent<TMPro.TextMeshProUGUI>());
        goal.SetActive(true);
        var wave = new GameObject("Wave").AddComponent<Floor.WaveRunner>();
        try
        {
            var player = NetworkClient.localPlayer.GetComponent<Player>();
            var timeline = ScriptableObject.CreateInstance<UnityEngine.Timeline.TimelineAsset>();
            var clip = timeline.CreateTrack<Wave.Spawn.SpawnTrack>().CreateClip<Wave.Spawn.SpawnPlayableAsset>();
            var spawn = ((Wave.Spawn.SpawnPlayableAsset)clip.asset).data;
            (clip.duration, spawn.count, spawn.prefabs) = (0.5, 1, new[] { monsterPrefab });
            spawn.spawnHandler = new Wave.SpawnPosition.Shape.Line { points = new[] { new Vector2(4, 0), new Vector2(4, 0) } };
            wave.GetComponent<UnityEngine.Playables.PlayableDirector>().playableAsset = timeline;
            wave.StartWave();
            EngineDriver.Frame();
            var monster = Object.FindFirstObjectByType<Enemy>();
            var attack = monster.GetComponent<Attack>();

            var health = new List<float>();
            for (var frame = 0; frame < 900 && health.Count < 2; frame++)
            {
                EngineDriver.Frame();
                if (attack.Status != AttackStatus.Attacking) continue;
                monster.GetComponentInChildren<EnemyAnimationTrigger>().Attack(); // the attack clip's hit
                ((Attacks.IMonsterAttack)attack).EndAttackAniAction(); // and its end
                health.Add(player.Health);
            }

            Assert.True(Vector2.Distance(monster.transform.position, player.transform.position) <= monster.SearchTarget.ChaseRange);
            Assert.Equal(new[] { 96f, 92f }, health); // 5 less 20% armour a hit
        }
        finally
        {
            Object.Destroy(wave.gameObject);
            EngineDriver.Frame(); // the wave stops before its goal text goes
            Object.Destroy(goal);
            Object.Destroy(monsterPrefab);
            PlayerHost.Stop(network, prefab);
        }
    }

    [Fact]
    public void EatingAHealPotionHealsItsHolderByThePotionsAmountBeforeTheHolderLetsGo()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        PlayerHost.Rows("Data.Items.Item", "{\"Id\":\"Item_HealPotion\",\"Type\":\"Potion\",\"Icon\":\"\",\"Interaction\":{\"IsEatable\":true}}"); // until the sheets ship
        PlayerHost.Rows("Data.BuffHandle", "{\"Id\":\"Item_HealPotion\",\"ApplyHealAmount\":30}");
        Controls.Instance.Player.Enable();
        try
        {
            var player = NetworkClient.localPlayer.GetComponent<Player>();
            player.Health = 40;
            var go = new GameObject("Item_HealPotion");
            go.SetActive(false);
            go.transform.position = new Vector3(0.3f, 0, 0);
            var potion = go.AddComponent<Item>();
            (potion.id, potion.itemSpriteTransform) = ("Item_HealPotion", go.transform);
            PlayerHost.Serialized(go.AddComponent<HealPotionItemEvent>(), "healEffectPrefab", new GameObject("HealEffect"));
            go.SetActive(true);
            NetworkServer.Spawn(go);
            EngineDriver.Frame();

            Press("e", 5);
            Assert.Same(potion, player.ItemHolder.HoldingItem);
            var c = (UnityEngine.InputSystem.Controls.KeyControl)Keyboard.current["c"];
            c.SetValue(1);
            EngineDriver.Run(5);
            player.Attack.playerAnimation.OnEatAnim(); // the eat clip's bite
            EngineDriver.Run(2);
            player.Attack.playerAnimation.OnEatEndEvent(); // and its end
            c.SetValue(0);
            EngineDriver.Run(2);

            Assert.Equal(70f, player.Health);
            Assert.False(player.ItemHolder.IsHoldingItem);
            Assert.True(potion.IsWillRemove);
        }
        finally
        {
            Controls.Instance.Player.Disable();
            PlayerHost.Stop(network, prefab);
        }
    }
}
