/*
 * Exercises gameplay code at three levels: a pure push-apart pass over item data, input actions
 * that report key presses to a callback receiver, and networked scenarios run on a live Mirror
 * host. Each host test opens a Host in a using block, so the server and local client are stopped
 * and their objects destroyed when the test ends. Entities and items are built on inactive
 * GameObjects and configured before activation and NetworkServer.Spawn. EngineDriver.Frame and
 * EngineDriver.Run advance the engine so that spawn, movement and pooling have time to happen.
 * Objects a test creates outside the host are destroyed before it returns.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class GameplayTests
{
    [Fact]
    public void OverlappingItemsPushApartTheLighterMovingMore()
    {
        // Items 1 and 2 are 0.6 apart against a combined range of 1.0, so they overlap. Item 3 is
        // 5 units away and acts as a control that must not move.
        var items = new List<ItemInfo>
        {
            new(1, true, new Vector2(0f, 0f), isActive: true, collisionRange: 0.5f, isPushable: true, weight: 1f),
            new(2, true, new Vector2(0.6f, 0f), isActive: true, collisionRange: 0.5f, isPushable: true, weight: 3f),
            new(3, true, new Vector2(5f, 0f), isActive: true, collisionRange: 0.5f, isPushable: true, weight: 1f),
        };

        // The assertions index the result by input position, so UpdateItems must return the items
        // in the order given.
        var moved = ItemManagerBurst.UpdateItems(items);

        // 0.4 of overlap: the item of weight 1 takes 3/4 of it, the one of weight 3 takes 1/4.
        Assert.Equal(-0.3f, moved[0].Position.x, 4);
        Assert.Equal(0.7f, moved[1].Position.x, 4);
        Assert.Equal(5f, moved[2].Position.x, 4);
    }
}

/// <summary>
/// A DispatchProxy routes every call on the interface it is created for into Invoke, so this class
/// records whatever the input actions send without a hand-written receiver.
/// </summary>
public class InputRecorder : System.Reflection.DispatchProxy
{
    /// <summary>
    /// Each entry has the form "MethodName:phase", such as "OnMove:Started", and entries are stored
    /// in call order.
    /// </summary>
    public readonly List<string> Calls = new();

    protected override object Invoke(System.Reflection.MethodInfo method, object[] args)
    {
        // Reads the first argument as a CallbackContext, so this recorder only suits interfaces
        // whose methods take one CallbackContext as their first argument.
        Calls.Add(method.Name + ":" + ((UnityEngine.InputSystem.InputAction.CallbackContext)args[0]).phase);
        // Returning null is enough for the void callback methods of the actions interface.
        return null;
    }
}

public class ControlsTests
{
    [Fact]
    public void PlayerActionsReadTheirBindingsAndReachTheReceiver()
    {
        // The created object implements Controls.IPlayerActions, and each of its calls goes to
        // InputRecorder.Invoke.
        var receiver = System.Reflection.DispatchProxy.Create<Controls.IPlayerActions, InputRecorder>();
        var player = Controls.Instance.Player;
        player.SetCallbacks(receiver);
        player.Enable();
        var w = (UnityEngine.InputSystem.Controls.KeyControl)UnityEngine.InputSystem.Keyboard.current["w"];

        // SetValue only writes the key's state. InputSystem.Update then processes that state, and
        // actions and callbacks see the change only after it runs.
        w.SetValue(1f);
        UnityEngine.InputSystem.InputSystem.Update();
        // With W held alone, the Move action reads straight up, (0, 1).
        Assert.Equal(new Vector2(0f, 1f), player.Move.ReadValue<Vector2>());
        w.SetValue(0f);
        // Releasing W and updating again produces the Canceled phase that the final assertion
        // expects.
        UnityEngine.InputSystem.InputSystem.Update();
        // Disabling the map and clearing the callbacks leaves Controls.Instance.Player without
        // this receiver once the test is over.
        player.Disable();
        player.SetCallbacks(null);

        // Pressing gives Started then Performed, and releasing gives Canceled. The recorder is
        // reached through an object cast because the proxy's static type is the interface.
        Assert.Equal(new[] { "OnMove:Started", "OnMove:Performed", "OnMove:Canceled" }, ((InputRecorder)(object)receiver).Calls);
    }

}

public class CoreGameplayTests
{
    /// <summary>The host the game runs as (server and local client in one), stopped with what it spawned.</summary>
    private sealed class Host : System.IDisposable
    {
        private readonly Mirror.NetworkManager _manager;

        /// <summary>
        /// The GameObject is kept inactive until autoCreatePlayer and dontDestroyOnLoad are set, so
        /// the manager's Awake sees them when it is activated. autoCreatePlayer is off so the host
        /// spawns no player of its own; the tests spawn what they need.
        /// </summary>
        public Host()
        {
            var go = new GameObject("NetworkManager");
            go.SetActive(false);
            _manager = go.AddComponent<Mirror.NetworkManager>();
            _manager.autoCreatePlayer = false;
            _manager.dontDestroyOnLoad = false;
            go.SetActive(true);
            _manager.StartHost();
        }

        public void Dispose()
        {
            // Destroy is deferred to the end of the frame, so one more frame is driven after
            // stopping the host to finish it before the next test starts a new host.
            _manager.StopHost();
            Object.Destroy(_manager.gameObject);
            EngineDriver.Frame();
        }
    }

    /// <summary>A living entity as its prefab and data row make it, spawned on the host.</summary>
    private static T Spawn<T>(string name, Vector3 position, EntityType type, EntityType targets,
        params (StatType, float)[] stats) where T : LivingEntity => Spawn<T>(name, position, type, targets, null, stats);

    /// <summary>
    /// The parts callback runs while the object is still inactive, so components it adds wake up
    /// together with the entity. Spawn must be called while a Host is running, because it ends in
    /// NetworkServer.Spawn.
    /// </summary>
    private static T Spawn<T>(string name, Vector3 position, EntityType type, EntityType targets,
        System.Action<GameObject> parts, params (StatType, float)[] stats) where T : LivingEntity
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        // The layer is looked up by the entity type's name, such as "Monster", "Npc" or "Player",
        // so the project has to define a layer with that name.
        go.layer = LayerMask.NameToLayer(type.ToString());
        go.AddComponent<CircleCollider2D>().radius = 0.5f;
        go.AddComponent<Rigidbody2D>();
        var entity = go.AddComponent<T>();
        entity.AdditiveCollider2Ds = new Collider2D[0];
        // The private spriteTransform field is pointed at the root transform by reflection, so
        // sprite-related code acts on the entity object itself.
        typeof(LivingEntity).GetField("spriteTransform", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .SetValue(entity, go.transform);
        // Only the Monster type gets the Monster team. Npc and Player rows both get the Player
        // team.
        var row = new Data.LivingEntity
        {
            Id = name, EntityType = type, AttackTargets = targets,
            TeamType = type == EntityType.Monster ? TeamType.Monster : TeamType.Player,
            Stats = new Dictionary<StatType, float>(),
        };
        // A stat passed twice keeps its last value.
        foreach (var (stat, value) in stats) row.Stats[stat] = value;
        // Data is assigned both through the Entity cast and directly, so code that reads it as
        // Entity and code that reads it as LivingEntity both find this row.
        entity.SetId(name);
        ((Entity)entity).Data = row;
        entity.Data = row;
        parts?.Invoke(go);
        // The entity is activated only after its id, data and parts are in place, and only then
        // spawned on the server.
        go.SetActive(true);
        Mirror.NetworkServer.Spawn(go);
        return entity;
    }

    [Fact]
    public void ABulletFliesIntoAMonsterHurtsItThroughItsPreProcessorsAndGoesBackToThePool()
    {
        using var host = new Host();
        var managers = new GameObject("Managers");
        managers.AddComponent<LivingEntityManager>();
        var bullets = managers.AddComponent<BulletManager>();
        Mirror.NetworkServer.Spawn(managers);
        // The bullet prefab stays inactive, so instances the BulletManager creates from it start
        // from an inactive template.
        var prefab = new GameObject("NormalBullet");
        prefab.SetActive(false);
        prefab.AddComponent<Bullet>();
        bullets.bulletPrefabs.Add(new BulletManager.BulletPrefab(BulletType.NormalBullet) { Prefab = prefab });
        var shooter = Spawn<LivingEntity>("Shooter", Vector3.zero, EntityType.Npc, EntityType.Monster, (StatType.MaxHealth, 10f));
        // The monster has 50 armour, and the pre-processor below halves every incoming attack
        // before armour is applied.
        var monster = Spawn<LivingEntity>("Target", new Vector3(3f, 0f, 0f), EntityType.Monster, EntityType.Player, (StatType.MaxHealth, 10f), (StatType.Armor, 50f));
        monster.TakeDamagePreProcessor.AddPreProcessor(attack => attack.damage /= 2f);
        var local = new GameObject("LocalPlayer");
        local.SetActive(false);
        var localPlayer = local.AddComponent<PlayerObjectController>();
        // PlayerId is written through its backing field by reflection to give the local player id
        // 0, and the player is then registered as local.
        typeof(PlayerObjectController).GetField("<PlayerId>k__BackingField", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(localPlayer, 0);
        PlayerManager.SetLocalPlayer(localPlayer);

        // The bullet starts at the origin, travels toward the monster at (3, 0), and carries an
        // AttackEvent of 4 damage from the shooter.
        var bullet = bullets.CreateBullet(Vector3.zero, new Vector3(3f, 0f, 0f), BulletType.NormalBullet, 10f, 20f, new AttackEvent(shooter, 4f));
        EngineDriver.Run(30);

        Assert.Equal(9f, monster.Health); // 4 halved by its pre-processor, then halved by 50 armour
        // After the hit, the bullet must have been released to the pool: it is pooled, inactive
        // and no longer in the manager's Bullets list.
        Assert.True(PoolManager.IsPooled(bullet));
        Assert.False(bullet.gameObject.activeSelf);
        Assert.Empty(bullets.Bullets);
        Object.Destroy(prefab);
        Object.Destroy(local);
        // The pooled bullet object is destroyed as well, so nothing from this test stays in the
        // pool.
        Object.Destroy(bullet.gameObject);
    }

    /// <summary>An in-world item as its prefab makes it (a sprite child, the default event behaviour), spawned on the host.</summary>
    private static Item SpawnItem(string id, Vector3 position)
    {
        // Like Spawn, the item is configured while inactive and spawned only after activation.
        var go = new GameObject(id);
        go.SetActive(false);
        go.transform.position = position;
        var item = go.AddComponent<Item>();
        item.id = id;
        // The sprite child is parented with worldPositionStays false, so it sits at the item's
        // local origin.
        item.itemSpriteTransform = new GameObject("Sprite").transform;
        item.itemSpriteTransform.SetParent(go.transform, false);
        go.AddComponent<ItemEventBehaviour>();
        go.SetActive(true);
        Mirror.NetworkServer.Spawn(go);
        return item;
    }

    /// <summary>
    /// The holder is an Npc that targets nothing. Its hand sits at local (0.5, 1), and ItemHolder
    /// uses it as HoldParent. ItemHolderController is added after the entity is already active and
    /// spawned.
    /// </summary>
    private static ItemHolderController SpawnHolder(string name, Vector3 position) =>
        Spawn<LivingEntity>(name, position, EntityType.Npc, EntityType.None, go =>
        {
            var hand = new GameObject("Hand").transform;
            hand.SetParent(go.transform, false);
            hand.localPosition = new Vector3(0.5f, 1f, 0f);
            go.AddComponent<ItemHolder>().HoldParent = hand;
        }, (StatType.MaxHealth, 10f)).gameObject.AddComponent<ItemHolderController>();

    [Fact]
    public void AHolderPicksUpAnItemHoldsItThrowsItToTheGroundAndDropsIt()
    {
        using var host = new Host();
        var controller = SpawnHolder("Holder", Vector3.zero);
        var holder = controller.ItemHolder;
        var item = SpawnItem("Item_Bread", new Vector3(1f, 0f, 0f));

        controller.PickUpItem(item);
        EngineDriver.Frame();
        // After pickup and one frame, the item is held, not grounded, and parented under the
        // holder's hand.
        Assert.Equal((holder, true, false), (item.Holder, item.IsHeld, item.IsGrounded));
        Assert.Same(holder.HoldParent, item.transform.parent);

        // Throwing clears the holder at once but records it as PrevHolder. The item is not
        // grounded until it lands.
        controller.Throw(new Vector3(-3f, 0f, 0f));
        Assert.Equal((null, false, holder), (item.Holder, item.IsGrounded, item.PrevHolder));
        // Sixty frames give the thrown item time to land at the target point, within 0.01.
        EngineDriver.Run(60);
        Assert.True(item.IsGrounded);
        Assert.True(Vector3.Distance(new Vector3(-3f, 0f, 0f), item.transform.position) < 0.01f);

        // Picking up and then dropping in the same frame leaves the item grounded, without a
        // holder and without a parent.
        controller.PickUpItem(item);
        controller.Drop();
        Assert.Equal((null, true), (item.Holder, item.IsGrounded));
        Assert.Null(item.transform.parent);
    }

    [Fact]
    public void AnItemHeldByOneHolderIsNotTakenByAnother()
    {
        using var host = new Host();
        var first = SpawnHolder("First", Vector3.zero);
        var second = SpawnHolder("Second", new Vector3(2f, 0f, 0f));
        var item = SpawnItem("Item_Bread", new Vector3(1f, 0f, 0f));

        first.PickUpItem(item);
        // The second holder's attempt must be refused, leaving the first holder's grip and the
        // second holder's empty hands unchanged.
        second.PickUpItem(item);

        Assert.Same(first.ItemHolder, item.Holder);
        Assert.Same(item, first.ItemHolder.HoldingItem);
        Assert.False(second.ItemHolder.IsHoldingItem);
    }

    [Fact]
    public void AJellyControllerRemovesAllItsJelliesAtOnce()
    {
        using var host = new Host();
        var eater = new GameObject("Eater");
        var controller = eater.AddComponent<JellyItemController>();
        Mirror.NetworkServer.Spawn(eater);
        var jellies = new[] { SpawnItem("Item_Bread", Vector3.zero), SpawnItem("Item_Bread", Vector3.one) };
        foreach (var jelly in jellies) controller.AddJelly(jelly);

        controller.RemoveAllJellies(); // as the eater boss does when it is done with them

        // Removing everything at once empties the controller's count and flags each jelly with
        // IsWillRemove.
        Assert.Equal(0, controller.JellyCount);
        Assert.All(jellies, jelly => Assert.True(jelly.IsWillRemove));
        Object.Destroy(eater);
    }

    [Fact]
    public void LooseJelliesGatherOnARingAroundTheirCentre()
    {
        using var host = new Host();
        var eater = new GameObject("Eater");
        var controller = eater.AddComponent<JellyItemController>();
        Mirror.NetworkServer.Spawn(eater);
        // The three jellies start at (0,0), (1,0) and (0,1) and are expected to converge on a ring
        // around their common centre.
        var jellies = new[] { SpawnItem("Item_Bread", Vector3.zero), SpawnItem("Item_Bread", new Vector3(1f, 0f, 0f)), SpawnItem("Item_Bread", new Vector3(0f, 1f, 0f)) };
        foreach (var jelly in jellies) controller.AddJelly(jelly);

        EngineDriver.Run(150); // regrouped each second; half a second on, each jelly has walked to its slot and the host has taken the synced positions
        var centre = (jellies[0].transform.position + jellies[1].transform.position + jellies[2].transform.position) / 3f;

        // three in a group sit 0.5 x sqrt(2) x 0.5 from the centre, 120 degrees apart
        Assert.All(jellies, jelly => Assert.Equal(0.354f, Vector3.Distance(centre, jelly.transform.position), 2));
        Object.Destroy(eater);
    }

    [Fact]
    public void StatModifiersRunByOrderTypeAddBeforeMultiplyAndFixReplaces()
    {
        using var host = new Host();
        var stat = new UpgradableStat(10f);
        var buff = new object();

        // Multiplicative is added before additive to show that insertion order does not matter: 10
        // + 5 = 15, then 15 x 2 = 30.
        stat.AddStatModifier(new StatModifierMultiplicative(buff, 2f));
        stat.AddStatModifier(new StatModifierAdditive(buff, 5f));
        Assert.Equal(30f, stat.Value);
        // A Late additive runs after the multiply: 30 + 1 = 31.
        stat.AddStatModifier(new StatModifierAdditive(this, 1f, StatOrderType.Late));
        Assert.Equal(31f, stat.Value);
        // A StatModifierFix at the Multiplicative stage replaces the value there with 7, and the
        // Late +1 still applies, giving 8.
        stat.AddStatModifier(new StatModifierFix(this, 7f, StatOrderType.Multiplicative));
        Assert.Equal(8f, stat.Value);
        // Only modifiers whose source is this test are removed, namely the Late additive and the
        // replacing modifier. The buff's two remain, so the value returns to 30.
        stat.RemoveStatModifierFromSource(this);
        Assert.Equal(30f, stat.Value);
    }

    [Fact]
    public void PatrolMovesItsEntityToTheDestinationAndStopMoveHaltsIt()
    {
        using var host = new Host();
        var monster = Spawn<LivingEntity>("Walker", Vector3.zero, EntityType.Monster, EntityType.Player, (StatType.MoveSpeed, 4f));
        var movement = monster.gameObject.AddComponent<Movements.Patrol>();
        // One frame lets the Patrol component start before it is given a destination.
        EngineDriver.Frame();

        movement.SetDestination(new Vector3(2f, 0f, 0f));
        EngineDriver.Run(60);
        // At move speed 4, sixty frames are enough to reach x = 2 and settle there.
        Assert.Equal(2f, monster.transform.position.x, 2);

        movement.SetDestination(new Vector3(-4f, 0f, 0f));
        EngineDriver.Run(10);
        movement.StopMove();
        var stoppedAt = monster.transform.position.x;
        EngineDriver.Run(30);
        // The range shows the entity has left x = 2 but has not reached -4. The next assertion
        // shows it does not drift after StopMove.
        Assert.InRange(stoppedAt, -3.5f, 1.5f);
        Assert.Equal(stoppedAt, monster.transform.position.x, 2);
    }

    [Fact]
    public void ASwordHeldByAPlayerSwingsAtAMonsterForItsRankDamage()
    {
        using var host = new Host();
        // A unique temporary folder holds the JSON tables that Database.Load reads, so they never
        // mix with another run's files.
        var sheets = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "weapon-rows-" + System.Guid.NewGuid())).FullName;
        void Rows(string table, string rows) => System.IO.File.WriteAllText(System.IO.Path.Combine(sheets, "Data.Weapons." + table + ".json"), rows);
        // Common is the only rank with a weight, so the rank rolled when the sword spawns is
        // Common, as checked at the end.
        Rows("WeaponFieldRankPercent", "[{\"Id\":\"Item_Sword\",\"Percents\":{\"Common\":1}}]");
        // The Common row doubles attack damage: the player's 3 becomes 6 with this sword.
        Rows("CommonWeaponStat", "[{\"Id\":\"Item_Sword\",\"AttackDamage\":{\"Type\":\"Multiply\",\"Value\":2}}]");
        CyvaVan.Data.Database.Load(sheets);
        var managers = new GameObject("Managers");
        managers.AddComponent<LivingEntityManager>();
        managers.AddComponent<NetworkStatManager>();
        Mirror.NetworkServer.Spawn(managers);
        var swing = new AnimationClip { name = "Sword Swing", length = 0.5f };
        // The addressable controller named by the weapon's AnimatorOverrideController field is
        // given the half-second swing clip.
        UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<AnimatorOverrideController>("SwordAnimator").WaitForCompletion().animationClips = new[] { swing };
        var player = Spawn<Player>("Hero", Vector3.zero, EntityType.Player, EntityType.Monster, go =>
        {
            new GameObject("Foot").AddComponent<PlayerFoot>().transform.SetParent(go.transform);
            foreach (var part in new[] { typeof(PlayerObjectController), typeof(PlayerStatStorage), typeof(PlayerWatching),
                         typeof(PlayerScaleController), typeof(PlayerConditionController), typeof(PlayerReload), typeof(PlayerThrow),
                         typeof(ItemHolder), typeof(PlayerItemHolderController), typeof(PlayerEat), typeof(PlayerController), typeof(WeaponHandler) })
                go.AddComponent(part);
            var attack = go.GetComponent<PlayerAttack>(); // the prefab's hand parts
            attack.shotTransform = new GameObject("Shot").transform;
            attack.shellTransform = new GameObject("Shell").transform;
            typeof(WeaponHandler).GetField("weaponSpriteRenderer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .SetValue(go.GetComponent<WeaponHandler>(), go.AddComponent<SpriteRenderer>());
            var animation = go.GetComponent<PlayerAnimation>();
            animation.playerAnimator = go.AddComponent<Animator>();
            go.AddComponent<CustomNetworkAnimator>();
            var hand = new GameObject("Hand");
            hand.transform.SetParent(go.transform);
            animation.handAnimator = hand.AddComponent<Animator>();
            hand.AddComponent<CustomNetworkAnimator>();
            // The hand animator's "Attack 1" clip is overridden with the swing, which is the clip
            // whose event the test calls by hand through DoAttack.
            var handController = new AnimatorOverrideController { animationClips = new[] { swing } };
            handController.ApplyOverrides(new[] { new KeyValuePair<AnimationClip, AnimationClip>(new AnimationClip { name = "Attack 1" }, swing) });
            animation.handAnimator.runtimeAnimatorController = handController;
        }, (StatType.MaxHealth, 10f), (StatType.AttackDamage, 3f), (StatType.AttackRange, 1f), (StatType.AttackSpeed, 1f), (StatType.CriticalChance, 0f)); // no critical roll
        PlayerManager.SetLocalPlayer(player.PlayerObjectController);
        player.PlayerStat.OnSpawned(); // as a pool's spawn tells it
        // The slime is 1 unit in front of the player, inside the sword's range of 2 and its
        // 120-degree arc, and has no armour to reduce the hit.
        var monster = Spawn<LivingEntity>("Slime", new Vector3(1f, 0f, 0f), EntityType.Monster, EntityType.Player, (StatType.MaxHealth, 10f), (StatType.Armor, 0f));
        var weaponObject = new GameObject("Sword");
        var sword = weaponObject.AddComponent<Items.Sword>();
        // A WeaponHardness entry is included in the stat table alongside the range and arc.
        sword.Data = new Data.Weapons.Weapon { Id = "Item_Sword", Type = Data.Weapons.WeaponType.Melee, EquipmentImage = "", AnimatorOverrideController = "SwordAnimator",
            Stat = { AttackRange = 2f, AttackArc = 120f, Stats = { [StatType.WeaponHardness] = new StatCalculate() } } };
        Mirror.NetworkServer.Spawn(weaponObject); // the server rolls its rank

        sword.SetPlayer(player);
        EngineDriver.Run(2); // the host's client starts the player late in the first frame; its stats take effect in the next
        player.Attack.OnAttackButtonDown();
        player.Attack.DoAttack(); // the swing's animation event
        EngineDriver.Frame();

        Assert.Equal(Data.Weapons.WeaponRank.Common, sword.RankController.RankData.Rank.Value);
        Assert.Equal(4f, monster.Health); // 3 doubled by the Common rank
        // The tables are emptied and reloaded before the folder is deleted, so later tests do not
        // find these weapon rows in the database.
        Rows("WeaponFieldRankPercent", "[]");
        Rows("CommonWeaponStat", "[]");
        CyvaVan.Data.Database.Load(sheets);
        System.IO.Directory.Delete(sheets, true);
        Object.Destroy(weaponObject);
        Object.Destroy(managers);
    }

    [Fact]
    public void SearchTargetPicksTheNearestAttackTargetAndIgnoresItsOwnTeam()
    {
        using var host = new Host();
        var hunter = Spawn<LivingEntity>("Hunter", Vector3.zero, EntityType.Monster, EntityType.Player,
            go => go.AddComponent<SearchTarget>(), (StatType.MaxHealth, 10f));
        // Friend is the closest entity at 1 unit, but it is a Monster like the hunter, which
        // targets Players. Near, at 2 units, is the closest valid target, and Far at 3 loses on
        // distance.
        Spawn<LivingEntity>("Friend", new Vector3(1f, 0f, 0f), EntityType.Monster, EntityType.Player, (StatType.MaxHealth, 10f));
        var near = Spawn<LivingEntity>("Near", new Vector3(-2f, 0f, 0f), EntityType.Player, EntityType.Monster, (StatType.MaxHealth, 10f));
        Spawn<LivingEntity>("Far", new Vector3(3f, 0f, 0f), EntityType.Player, EntityType.Monster, (StatType.MaxHealth, 10f));
        var search = hunter.GetComponent<SearchTarget>();
        EngineDriver.Frame(); // the host's client starts the spawned entities

        Assert.Same(near, search.Search());
        // Search both returns the chosen entity and stores it in TargetEntity.
        Assert.Same(near, search.TargetEntity);
    }

    /// <summary>The scene's managers that lasting effects go through, spawned on the running host.</summary>
    private static GameObject SpawnEffectManagers()
    {
        // Lasting effects on monsters depend on both managers existing on the host, so they are
        // spawned together under one object.
        var managers = new GameObject("Managers");
        managers.AddComponent<LivingEntityManager>();
        managers.AddComponent<LastingEffects.LastingEffectManager>();
        Mirror.NetworkServer.Spawn(managers);
        return managers;
    }

    [Fact]
    public void AnAdrenalineFieldOnAMonsterIsRemovedLikeAnyEffect()
    {
        using var host = new Host();
        var managers = SpawnEffectManagers();
        var monster = Spawn<LivingEntity>("Slime", Vector3.zero, EntityType.Monster, EntityType.Player, (StatType.MaxHealth, 10f));
        EngineDriver.Run(2); // the host's client starts the monster
        var effect = new LastingEffects.AdrenalineFieldEffect(monster, 5f);
        monster.LastingEffectHolder.Add(effect);
        Assert.True(monster.LastingEffectHolder.Contains(effect));

        monster.LastingEffectHolder.Remove(effect); // as a cleanse does

        Assert.False(monster.LastingEffectHolder.Contains(effect));
        // Removal also detaches the effect, leaving its Holder null.
        Assert.Null(effect.Holder);
        Object.Destroy(managers);
    }

    [Fact]
    public void AHoneyFloorTakenAgainFromThePoolSlowsAMonsterThatWasSlowImmuneOnItsLastUse()
    {
        using var host = new Host();
        var managers = SpawnEffectManagers();
        var monster = Spawn<LivingEntity>("Slime", Vector3.zero, EntityType.Monster, EntityType.Player, (StatType.MaxHealth, 10f));
        var prefab = new GameObject("HoneyFloor");
        prefab.SetActive(false);
        // The prefab is inactive, and instances are drawn from it through PoolManager just as the
        // game does.
        var honey = prefab.AddComponent<HoneyFloorAttack>();
        EngineDriver.Run(2); // the host's client starts the monster
        monster.ImmuneStatusEffect = StatusEffect.Slow;
        var floor = PoolManager.Get(honey, Vector3.zero, Quaternion.identity); // as MonsterSlowPoop spawns it
        // The same pooled floor is taken and initialised with the same arguments both times; only
        // the monster's immunity changes between the two uses.
        floor.Init(null, 2f, 2f);
        EngineDriver.Frame(); // the immune monster is listed
        // Releasing returns this floor to the pool, and the next Get reuses it while it still
        // remembers the immune monster from this use.
        PoolManager.Release(floor.gameObject);

        monster.ImmuneStatusEffect = StatusEffect.None;
        floor = PoolManager.Get(honey, Vector3.zero, Quaternion.identity);
        floor.Init(null, 2f, 2f);
        EngineDriver.Frame();

        // A SlowEffect appearing proves that the reused floor no longer treats the monster as
        // immune once it is no longer Slow-immune.
        Assert.Contains(monster.LastingEffectHolder.Effects, e => e is LastingEffects.SlowEffect);
        PoolManager.Release(floor.gameObject);
        Object.Destroy(prefab);
        Object.Destroy(managers);
    }
}
