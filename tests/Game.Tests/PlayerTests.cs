/*
 * Builds a host game for player tests without loading the game's scenes. PlayerHost assembles the
 * player prefab by hand, fills its serialized fields by reflection, readies placeholder
 * addressables and scene objects, starts a CustomNetworkManager host and later tears it all down.
 * PlayerTests drives that host through simulated keyboard and mouse input and EngineDriver frames,
 * and fires animation-clip events directly where a clip would fire them. Every test follows the
 * same order: Prefab, then Start, then its own setup, then in finally its own cleanup before Stop,
 * which destroys what Start put in the shared static Scene list. Joined players, a trait scene and
 * monsters are added to the running host with Join, TraitScene and MonsterPrefab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    /// <summary>
    /// Matches instance fields of any access, so private serialized fields can be written as well
    /// as public ones.
    /// </summary>
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Holds the objects Start creates beside the player. Stop destroys each one and empties the
    /// list, so a Start without its Stop leaves them alive into the next test.
    /// </summary>
    private static readonly List<GameObject> Scene = new();

    // The engine runs these [RuntimeInitializeOnLoadMethod]s of the game at boot; the tests boot none of the game.
    static PlayerHost()
    {
        // A static constructor runs once, before PlayerHost is first used, so these boot steps run
        // once per test run however many tests start a host.
        GameStatistic.Init();
        // These initializers are non-public static methods, so each is found by name and invoked
        // by reflection with no instance and no arguments.
        typeof(DisplayTextUtility).GetMethod("Initialize", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null); // its shipped text presets
        typeof(_02.Scripts.CustomGameLoop).GetMethod("Init", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null); // where a player looks where it aims
        typeof(Traits.TraitManager).GetMethod("Initialize", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null); // the trait types of the rows
        typeof(DiscordIntegration).GetMethod("Initialize", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null); // the presence client a scene updates
    }

    /// <summary>Sets a serialized field as the prefab holds it.</summary>
    public static void Serialized(object target, string field, object value)
    {
        // A private field declared on a base class is not returned when the derived type is
        // queried, so the loop climbs BaseType until it reaches the class that declares the field.
        // If no class in the chain declares it, type reaches null and the lookup throws.
        var type = target.GetType();
        while (type.GetField(field, Fields) == null) type = type.BaseType;
        // The value arrives boxed as object; it must be assignable to the field's type, or
        // SetValue throws.
        type.GetField(field, Fields).SetValue(target, value);
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition = default)
    {
        var child = new GameObject(name).transform;
        // Passing false keeps the child's local values, so the localPosition below is relative to
        // parent; the default Vector3 puts the child at its parent's origin.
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
        // Deactivating before any component is added keeps Awake and OnEnable from running while
        // the serialized fields below are still unset.
        go.SetActive(false);
        Object.DontDestroyOnLoad(go); // a prefab asset is in no scene
        go.layer = LayerMask.NameToLayer("Player");
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<UnityEngine.AI.NavMeshObstacle>(); // a bot's AI controller turns it off
        // Gravity scale 0 keeps the 2D body from falling, so it moves only where a component moves
        // it.
        go.AddComponent<Rigidbody2D>().gravityScale = 0;
        var collider = go.AddComponent<CircleCollider2D>();
        collider.radius = 0.3f;
        go.AddComponent<NetworkTransformUnreliable>();
        // Center sits 0.3 above the drawn body. The hands, weapons and shot, shell and magazine
        // points are made below as Center's children, so they follow whatever scaling the body
        // gets.
        var sprite = Child(go.transform, "Sprite");
        var body = Renderer(sprite);
        var center = Child(sprite, "Center", new Vector3(0, 0.3f, 0));
        Child(go.transform, "Foot").gameObject.AddComponent<PlayerFoot>();
        var visual = Child(go.transform, "Visual").gameObject.AddComponent<VisualController>();
        Child(visual.transform, "Thorn").gameObject.AddComponent<PlayerThorn>().gameObject.AddComponent<Animator>();
        Child(go.transform, "ThrowPreview").gameObject.AddComponent<ThrowPreview>();
        // The hologram hand prefab is built here and set as the controller's prefab field; the
        // controller's own object sits under Center.
        Serialized(Child(center, "Holograms").gameObject.AddComponent<HologramHandControllerController>(), "hologramHandControllerPrefab", HologramPrefab());
        var hpBar = Child(go.transform, "HpBar").gameObject.AddComponent<HPSliderCanvas>(); // the health bar it carries
        // The slider gets its fill image on its own object, set into its healthImage field.
        hpBar._hpSlider = Child(hpBar.transform, "Slider").gameObject.AddComponent<PlayerHpSlider>();
        Serialized(hpBar._hpSlider, "healthImage", hpBar._hpSlider.gameObject.AddComponent<UnityEngine.UI.Image>());
        Child(go.transform, "KeyGuide").gameObject.AddComponent<PlayerKeyStateMachine>();

        Serialized(go.AddComponent<PlayerScaleController>(), "scaleTransform", sprite); // before Player, which requires a scale controller
        var player = go.AddComponent<Player>();
        // This is the id the database row is looked up by; the first test reads the same
        // Entity_Player row for the expected max health.
        player.SetId("Entity_Player");
        (player.rootCollider2D, player.AdditiveCollider2Ds, player.Center) = (collider, new Collider2D[0], center);
        Serialized(player, "spriteTransform", sprite);
        Serialized(player, "rootCollider", collider);
        // Each Prefab call builds a separate tombstone prefab, so every player prefab carries its
        // own.
        Serialized(player, "tombstonePrefab", TombstonePrefab());
        // This writes the storage of the NormalizedScaleTransform property directly, by its field
        // name.
        Serialized(player, "<NormalizedScaleTransform>k__BackingField", Child(go.transform, "NormalizedScale"));
        player.productionAnimator = Child(go.transform, "Production").gameObject.AddComponent<Animator>(); // what cut scenes play on
        var item = go.AddComponent<Item>(); // a player is held and thrown like an item
        (item.id, item.isPlayerItem, item.itemSpriteTransform) = ("Item_Player", true, sprite);
        go.AddComponent<ItemEventBehaviour>();

        var controller = go.AddComponent<PlayerObjectController>();
        Serialized(controller, "playerColors", new[] { Color.white, Color.red, Color.blue, Color.green, Color.yellow }); // one per seat
        // Five icon names, matching the five colours above and the five seat looks built below.
        Serialized(controller, "playerMinimapIconPath", new[] { "Icon0", "Icon1", "Icon2", "Icon3", "Icon4" });
        Serialized(controller, "playerNameText", Child(go.transform, "Name").gameObject.AddComponent<TMPro.TextMeshProUGUI>());
        Serialized(controller, "playerLevelSprite", Child(go.transform, "Level").gameObject.AddComponent<UnityEngine.UI.Image>());
        Serialized(controller, "_watchingDirectionUI", Child(go.transform, "WatchingDirection").gameObject.AddComponent<WatchingDirectionUI>());
        // PlayerSpriteRenderers is a non-public nested type, so a List of it is made with
        // MakeGenericType and filled through the non-generic IList.
        var looks = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(PlayerObjectController).GetNestedType("PlayerSpriteRenderers", BindingFlags.NonPublic)));
        for (var seat = 0; seat < 5; seat++) // the face and hair each seat shows
        {
            // Each element is created from the list's type argument and gets a Face and a Hair
            // renderer under the body, named by seat; seat 2, for example, gets Face2 and Hair2.
            var look = Activator.CreateInstance(looks.GetType().GetGenericArguments()[0]);
            Serialized(look, "Face", Renderer(Child(sprite, $"Face{seat}")));
            Serialized(look, "Hair", Renderer(Child(sprite, $"Hair{seat}")));
            looks.Add(look);
        }
        Serialized(controller, "_playerSpriteRenderers", looks);
        Serialized(controller, "_crownSpriteRenderer", Renderer(Child(sprite, "Crown"))); // the king's
        // The skin colour controller is given only the body renderer made at the top.
        var skin = sprite.gameObject.AddComponent<PlayerSkinColorController>();
        Serialized(skin, "_skinColorSpriteRenderers", new[] { body });
        Serialized(controller, "playerSkinColorController", skin);
        // The GetComponent calls after this loop depend on each of these types having been added.
        // A type dropped here makes its later lookup return null, and Serialized then fails on it.
        foreach (var part in new[]
                 {
                     typeof(PlayerStatStorage), typeof(Traits.TraitHolder), typeof(PlayerLevel), typeof(PlayerConditionController),
                     typeof(PlayerWatching), typeof(PastPositionCollector), typeof(ItemHolder), typeof(PlayerItemHolderController),
                     typeof(PlayerReload), typeof(PlayerThrow), typeof(PlayerEat), typeof(WeaponHandler), typeof(WeaponEffectHandler),
                     typeof(PlayerWeaponScaleController), typeof(PlayerMove), typeof(PlayerKick), typeof(PlayerRoll), typeof(PlayerWriggle),
                     typeof(PlayerDance), typeof(PlayerInput), typeof(PlayerController), typeof(PlayerStatByLevel), typeof(PlayerHitFace),
                     typeof(Traits.TraitSlotAdder), typeof(ItemTraitSelection), typeof(InGameEvent.Player.PlayerKnockbackInvincible),
                 })
            go.AddComponent(part); // PlayerAttack comes with WeaponHandler, PlayerAnimation and PlayerArcAttack with it
        // The hit face starts hidden; PlayerHitFace is handed its transform on the next lines.
        var hitFace = Child(sprite, "HitFace");
        hitFace.gameObject.SetActive(false);
        Serialized(go.GetComponent<PlayerHitFace>(), "hitFaceTransform", hitFace);
        // The wall effect is a prefab in no scene, made by Effect.
        Serialized(go.GetComponent<PlayerMove>(), "_wallEffect", Effect("WallEffect"));
        Serialized(go.GetComponent<PlayerLevel>(), "levelUpEffect", Child(go.transform, "LevelUpEffect").gameObject);
        Serialized(go.GetComponent<PlayerItemHolderController>(), "targetSpriteAura", Child(go.transform, "Aura").gameObject.AddComponent<TargetSpriteAura>());
        Serialized(go.GetComponent<PlayerEat>(), "eatHandSpriteRenderer", Renderer(Child(center, "EatHand")));
        Serialized(go.GetComponent<PlayerRoll>(), "rootCollider2D", collider);
        // The mouse position marker carries its own NetworkTransformUnreliable, separate from the
        // one on the player root.
        Serialized(go.GetComponent<PlayerWatching>(), "mousePosTransform", Child(go.transform, "MousePos").gameObject.AddComponent<NetworkTransformUnreliable>());
        Serialized(go.GetComponent<PlayerWatching>(), "playerTransform", sprite);
        // Held items hang 0.3 toward Center's -x, the side the body faces unmirrored, and 0.1 up.
        go.GetComponent<ItemHolder>().HoldParent = Child(center, "Hold", new Vector3(-0.3f, 0.1f, 0));
        var weapons = go.GetComponent<WeaponHandler>();
        // The main weapon sits 0.2 toward Center's -x and the second weapon 0.2 toward +x. The
        // weapon handler and the effect handler share the first renderer.
        var weapon = Renderer(Child(center, "Weapon", new Vector3(-0.2f, 0, 0)));
        weapon.gameObject.AddComponent<SpriteAura>(); // the weapon's glow
        Serialized(weapons, "weaponSpriteRenderer", weapon);
        Serialized(go.GetComponent<WeaponEffectHandler>(), "weaponSpriteRenderer", weapon);
        Serialized(weapons, "weapon2SpriteRenderer", Renderer(Child(center, "Weapon2", new Vector3(0.2f, 0, 0))));

        var attack = go.GetComponent<PlayerAttack>();
        attack.shotTransform = Child(center, "Shot");
        attack.shotTransform.localRotation = Quaternion.Euler(0, 0, 180);
        (attack.shellTransform, attack.magTransform) = (Child(center, "Shell"), Child(center, "Mag"));
        (attack.handTransform, attack.leftHandTransform) = (Child(center, "RightHand"), Child(center, "LeftHand"));
        // The weapon handler's left hand is the same transform the attack uses.
        Serialized(weapons, "handLeft", attack.leftHandTransform);
        var bullets = Child(go.transform, "RemainingBullet").gameObject.AddComponent<_02.Scripts.UI.RemainingBulletUI>();
        Serialized(bullets, "bulletCount", bullets.gameObject.AddComponent<TMPro.TextMeshProUGUI>());
        Serialized(attack, "remainingBulletUI", bullets);
        var animation = go.GetComponent<PlayerAnimation>();
        animation.playerAnimator = go.AddComponent<Animator>(); // the body's, with the receivers of its clips' events
        // The body animator and the hand animator each get a CustomNetworkAnimator on the same
        // object.
        go.AddComponent<CustomNetworkAnimator>();
        go.AddComponent<KickEventHolder>();
        Serialized(go.AddComponent<PlayerBodyAnimationTrigger>(), "biteEffectTransform", Child(center, "Bite"));
        var hand = Child(center, "HandAnimator").gameObject;
        animation.handAnimator = hand.AddComponent<Animator>();
        hand.AddComponent<CustomNetworkAnimator>();
        hand.AddComponent<PlayerItemAnimationTrigger>();
        // Only the hand animator gets the overridden Attack 1 controller; the body animator is
        // given none here.
        animation.handAnimator.runtimeAnimatorController = AttackAnimator(new AnimatorOverrideController());
        Serialized(animation, "dustEffect", Child(go.transform, "Dust").gameObject.AddComponent<ParticleSystem>());
        Serialized(animation, "playerTransform", sprite);
        // Both steps need the finished player and controller, so they run last.
        StatReel(player, go.transform);
        Visuals(visual, controller);
        return go;
    }

    private static SpriteRenderer Renderer(Transform at)
    {
        var renderer = at.gameObject.AddComponent<SpriteRenderer>();
        // Each renderer gets its own new material on the built-in Sprites/Default shader rather
        // than a shared one.
        renderer.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        return renderer;
    }

    /// <summary>An effect's prefab (inactive, in no scene).</summary>
    private static GameObject Effect(string name)
    {
        var go = new GameObject(name);
        // The object stays inactive, so the template itself never runs. DontDestroyOnLoad takes it
        // out of the scenes that a load would unload.
        go.SetActive(false);
        Object.DontDestroyOnLoad(go);
        return go;
    }

    private static T UI<T>(Transform parent, string name) where T : Component
    {
        // The object is made with a RectTransform from the start, so UI<RectTransform> returns
        // that one and any other T is added beside it.
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    /// <summary>The hand a trait adds beside the player's own: a weapon sprite with its shell and magazine points.</summary>
    private static HologramHandController HologramPrefab()
    {
        var go = Effect("HologramHand");
        var hologram = go.AddComponent<HologramHandController>();
        var weapon = Renderer(Child(go.transform, "Weapon"));
        // The weapon renderer doubles as the renderer the hologram checks for activity. The shell
        // and magazine points sit under the weapon.
        Serialized(hologram, "_activeCheckRenderer", weapon);
        Serialized(hologram, "weaponSpriteRenderer", weapon);
        Serialized(hologram, "sellTransform", Child(weapon.transform, "Shell"));
        Serialized(hologram, "magTransform", Child(weapon.transform, "Mag"));
        Serialized(hologram, "_animator", go.AddComponent<Animator>());
        return hologram;
    }

    /// <summary>The reel over the player that rolls a stat at each level-up: two slots cycling, a rank image for each rank step.</summary>
    private static void StatReel(Player player, Transform parent)
    {
        // A UI object under the player root holds both the slot roller and the stat reel that
        // drives it.
        var reel = UI<RectTransform>(parent, "StatSlotMachine");
        var slots = reel.gameObject.AddComponent<SlotMachine>();
        // The roller cycles the rects of two slot images.
        Serialized(slots, "rectTransforms", new[] { UI<UnityEngine.UI.Image>(reel, "Slot0").rectTransform, UI<UnityEngine.UI.Image>(reel, "Slot1").rectTransform });
        var machine = reel.gameObject.AddComponent<StatSlotMachine>();
        Serialized(machine, "player", player);
        Serialized(machine, "sprites", new Sprite[5]); // one per stat it rolls
        Serialized(machine, "colors", new[] { Color.white, Color.blue, Color.yellow }); // one per rank
        // Each listed field name gets a UI image child of the same name.
        foreach (var image in new[] { "effectImage", "rankImage", "rankImage2", "rankImage3", "backdropImage" })
            Serialized(machine, image, UI<UnityEngine.UI.Image>(reel, image));
        Serialized(machine, "particleSystem", Child(reel, "Particles").gameObject.AddComponent<ParticleSystem>());
        Serialized(machine, "canvasGroup", reel.gameObject.AddComponent<CanvasGroup>());
        Serialized(machine, "amountText", UI<TMPro.TextMeshProUGUI>(reel, "Amount"));
        Serialized(machine, "slotMachineTransform", reel);
        Serialized(machine, "backdropAnimation", UI<DG.Tweening.DOTweenAnimation>(reel, "Backdrop"));
    }

    /// <summary>What each visual state shows on the player (off till its state is on), each beside the others.</summary>
    private static void Visuals(VisualController visuals, PlayerObjectController controller)
    {
        // Show makes an inactive object named after its VisualObject type, or after the state when
        // there is none, and adds the given extra components. It then puts the object under the
        // VisualController and registers it for that state with duplicates allowed. It returns the
        // transform for further setup.
        Transform Show(VisualState state, Type type, params Type[] parts)
        {
            var go = new GameObject(type?.Name ?? state.ToString(), parts);
            go.SetActive(false);
            go.transform.SetParent(visuals.transform, false);
            // With no type, the registered entry carries no VisualObject, only the object itself.
            var visual = type == null ? null : (VisualObject)go.AddComponent(type);
            visuals._visualObjects.Add(new VisualController.VisualData { VisualObjects = new[] { go }, VisualState = state, VisualObject = visual, IsCanDuplicate = true });
            return go.transform;
        }
        // Particles gives the state's VisualObject one child per field name, each with a
        // ParticleSystem set into the field of that name; Sweat, for example, gets five.
        void Particles(Transform at, params string[] fields)
        {
            foreach (var field in fields) Serialized(at.GetComponent<VisualObject>(), field, Child(at, field).gameObject.AddComponent<ParticleSystem>());
        }
        // Devil has no VisualObject type; its object is also handed to the player controller as
        // its devil wings.
        Serialized(controller, "_devilWings", Show(VisualState.Devil, null, typeof(SpriteRenderer)).gameObject);
        Show(VisualState.Lucifer, typeof(VisualLuciferFace), typeof(SpriteRenderer));
        Show(VisualState.Chained, typeof(VisualChained), typeof(SpriteRenderer));
        // SpicyWimp's object carries only its VisualObject, then gets a shot point and two flame
        // children.
        var spicy = Show(VisualState.SpicyWimp, typeof(SpicyWimpVisualObject)).GetComponent<SpicyWimpVisualObject>();
        spicy.ShotPosition = Child(spicy.transform, "Shot");
        Serialized(spicy, "_flameObject", Child(spicy.transform, "Flame").gameObject);
        Serialized(spicy, "_blueFlameObject", Child(spicy.transform, "BlueFlame").gameObject);
        Particles(Show(VisualState.Sweat, typeof(SweatVisualObject)), "_sweatEffect", "_sweatEffect2", "_sweatEffect3", "_sweatEffect4", "_sweatEffect5");
        var oilCan = Show(VisualState.OilCan, typeof(OilCanBag));
        Serialized(oilCan.GetComponent<OilCanBag>(), "_canStartPos", Child(oilCan, "CanStart"));
        Show(VisualState.Vine, typeof(VisualVine));
        Show(VisualState.MindControlled, typeof(VisualMindControlled));
        Show(VisualState.Shocked, typeof(VisualShocked));
        var freezing = Show(VisualState.Freezing, typeof(VisualFreezing));
        Serialized(freezing.GetComponent<VisualFreezing>(), "freezeEffectPrefabs", new List<GameObject>(Enumerable.Range(0, 5).Select(i => Child(freezing, $"Freeze{i}").gameObject))); // one per stack step
        Particles(Show(VisualState.Freeze, typeof(VisualFreeze)), "_snowEffect", "_snowEffect2", "_snowEffect3");
        Show(VisualState.Cape, typeof(VisualCape), typeof(Animator));
        Show(VisualState.Vomit, typeof(VisualVomit));
        Show(VisualState.Prayer, typeof(PrayVisualObject));
        var antenna = Show(VisualState.AI, typeof(VisualAntenna), typeof(SpriteRenderer));
        // The antenna's renderer list is the one SpriteRenderer that its Show call added.
        Serialized(antenna.GetComponent<VisualAntenna>(), "spriteRenderers", new[] { antenna.GetComponent<SpriteRenderer>() });
        Show(VisualState.Love, typeof(VisualLove));
        Show(VisualState.SilverMedal, typeof(VisualSilverMedal));
        Show(VisualState.GoldenMedal, typeof(VisualGoldenMedal));
    }

    /// <summary>A hand or weapon animator whose "Attack 1" clip is overridden, as PlayerAnimation reads it.</summary>
    public static AnimatorOverrideController AttackAnimator(AnimatorOverrideController controller)
    {
        // A 0.5 second clip named Punch becomes the controller's clip and is mapped onto the
        // Attack 1 key. The controller passed in is changed and returned, so a loaded asset is
        // overridden in place.
        var clip = new AnimationClip { name = "Punch", length = 0.5f };
        controller.animationClips = new[] { clip };
        controller.ApplyOverrides(new[] { new KeyValuePair<AnimationClip, AnimationClip>(new AnimationClip { name = "Attack 1" }, clip) });
        return controller;
    }

    /// <summary>The tombstone a dead player leaves: an item a team mate eats to revive it.</summary>
    private static Tombstone TombstonePrefab()
    {
        var go = Effect("Tombstone"); // in no scene, so a scene change keeps it
        // The tombstone is a network object with an Item of id Item_Tomb, so a player takes it up
        // and eats it like an item.
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<CircleCollider2D>().radius = 0.3f;
        var sprite = Child(go.transform, "Sprite");
        var item = go.AddComponent<Item>();
        (item.id, item.itemSpriteTransform, item.ItemSprite) = ("Item_Tomb", sprite, sprite.gameObject.AddComponent<SpriteRenderer>());
        sprite.gameObject.AddComponent<Animator>();
        sprite.gameObject.AddComponent<CustomNetworkAnimator>();
        go.AddComponent<InstantTraitSelector>();
        // One BlackHole child is shared by the Tombstone and its item event.
        var blackHole = Child(go.transform, "BlackHole").gameObject.AddComponent<Traits.BlackHole>();
        var tombstone = go.AddComponent<Tombstone>();
        Serialized(tombstone, "tombstoneSpritesIds", new[] { "Tomb0", "Tomb1", "Tomb2", "Tomb3" });
        Serialized(tombstone, "playerNameText", Child(go.transform, "Name").gameObject.AddComponent<LanguageText>());
        Serialized(tombstone, "blackHole", blackHole);
        Serialized(go.AddComponent<TombstoneItemEvent>(), "_blackHole", blackHole);
        return tombstone;
    }

    /// <summary>Starts a host whose own player is made from the prefab, in a scene with what the player reaches.</summary>
    public static CustomNetworkManager Start(GameObject prefab)
    {
        EngineDriver.Boot(typeof(PlayerHost).Assembly); // play mode: the test assembly has nothing to boot
        // The hand animator is overridden only when this call is the one that added Punch to the
        // hand prefab; when the prefab already has Punch, Addressable returns false and the
        // override is skipped.
        if (Addressable<Items.Punch>("Item_Hand")) // the bare hand's prefab
            AttackAnimator(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<AnimatorOverrideController>("Item_Hand").WaitForCompletion());
        // Each placeholder gets the component its loaders take. A call on a prefab that already
        // has that component does nothing.
        Addressable<SpriteRenderer>("ThrowPreviewCircle_Prefab");
        Addressable<Effect>("EXPEffect"); // what the player's exp gain shows
        Addressable<ParticleSystem>("LuckyEffect"); // what a stat roll's lucky steps burst
        Addressable<ParticleSystem>("LuckyGoldEffect");
        foreach (var text in new[] { "NPCText_Prefab", "NPCTextShout_Prefab" }) // the text a level-up floats over the player
            Addressable<NPCText>(text, typeof(Animator), typeof(TMPro.TextMeshPro));
        var managers = new GameObject("Managers"); // network singletons, spawned as scene objects with the host
        foreach (var manager in new[] { typeof(LivingEntityManager), typeof(NetworkStatManager), typeof(BulletManager), typeof(EffectManager), typeof(LastingEffects.LastingEffectManager), typeof(ExpManager), typeof(NPCTextManager) })
            managers.AddComponent(manager);
        // Registered in Scene so Stop destroys the managers along with the scene objects.
        Scene.Add(managers);
        // The arena bound is 80 by 80.
        Scene.AddRange(SceneObjects(new Vector2(80, 80)));

        var network = new GameObject("NetworkManager").AddComponent<CustomNetworkManager>();
        // The prefab is set before StartHost, so the host's own player is built from it.
        network.playerPrefab = prefab;
        EngineDriver.Run(2); // Steam starts
        network.StartHost();
        EngineDriver.Run(2); // the host's client starts its player late in the first frame; its stats take effect in the next
        return network;
    }

    /// <summary>Gives an addressable prefab (a blank placeholder) the component its loaders take from it, and the parts that component
    /// takes, once; says whether it did.</summary>
    private static bool Addressable<T>(string key, params Type[] parts) where T : Component
    {
        // WaitForCompletion blocks until the load ends, so the prefab can be used on the next
        // line.
        var go = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
        // A prefab that already has T is left untouched and reports false. Otherwise the extra
        // parts are added first and T last.
        if (go.GetComponent<T>()) return false;
        foreach (var part in parts) go.AddComponent(part);
        go.AddComponent<T>();
        return true;
    }

    /// <summary>What a player scene holds beside its managers: the main and follow cameras, the arena and the event system.</summary>
    public static GameObject[] SceneObjects(Vector2 arena)
    {
        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        (camera.orthographic, camera.transform.position) = (true, new Vector3(0, 0, -10));
        var follow = new GameObject("CinemachineCamera");
        // The follow camera is kept inactive while its three components are added, so they enable
        // together, each with the others present.
        follow.SetActive(false);
        follow.AddComponent<Unity.Cinemachine.CinemachineCamera>();
        follow.AddComponent<Unity.Cinemachine.CinemachinePositionComposer>();
        follow.AddComponent<global::CinemachineCamera>();
        follow.SetActive(true);
        // A trigger tagged WorldBound spans the arena. Being a trigger, it blocks nothing that
        // moves.
        var bound = new GameObject("WorldBound") { tag = "WorldBound" }.AddComponent<BoxCollider2D>();
        (bound.size, bound.isTrigger) = (arena, true);
        return new[] { camera.gameObject, follow, bound.gameObject, new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem)) };
    }

    /// <summary>Adds the player of another connection, as the server does for a client that joined.</summary>
    public static Player Join(CustomNetworkManager network, int connectionId)
    {
        // The connection's address string is a fixed base plus the id, so each id gives a
        // different one. A reused id overwrites its entry in NetworkServer.connections.
        var connection = NetworkServer.connections[connectionId] = new NetworkConnectionToClient(connectionId, (76561190000000000 + (ulong)connectionId).ToString());
        network.OnServerAddPlayer(connection);
        // The new player is read from the connection's identity after OnServerAddPlayer has run.
        return connection.identity.GetComponent<Player>();
    }

    /// <summary>Spawns the scene's TraitManager with its trait prefab; the caller destroys both.</summary>
    public static (GameObject Scene, GameObject TraitPrefab) TraitScene()
    {
        var traitPrefab = new GameObject("TraitInitializer");
        // Both start inactive. The trait prefab stays a template, and the manager gets its prefab
        // field before activation runs its Awake and OnEnable.
        traitPrefab.SetActive(false);
        var scene = new GameObject("Traits", typeof(NetworkIdentity));
        scene.SetActive(false);
        Serialized(scene.AddComponent<Traits.TraitManager>(), "traitPrefab", traitPrefab.AddComponent<Traits.TraitInitializer>());
        scene.SetActive(true);
        // Spawned only after activation, so the server spawns an active network object.
        NetworkServer.Spawn(scene);
        return (scene, traitPrefab);
    }

    /// <summary>Stops the host and clears the scene Start made.</summary>
    public static void Stop(CustomNetworkManager network, GameObject prefab)
    {
        network.StopHost();
        // Object.Destroy takes effect at the end of a frame. The final Run lets every destruction
        // land before the next test starts its host.
        Object.Destroy(network.gameObject);
        Object.Destroy(prefab);
        foreach (var go in Scene) Object.Destroy(go);
        Scene.Clear();
        EngineDriver.Run(2); // what waited on the player ends with it
    }
}

/// <summary>
/// Each test builds its own prefab and host and stops both in finally, destroying its extra objects
/// first. Tests that send input enable the Player action map and disable it again before Stop.
/// </summary>
public class PlayerTests
{
    internal static void Press(string key, int frames)
    {
        // Press holds a key for two frames, releases it, then runs the given number of frames for
        // the effect to play out; Press("space", 30) is two frames held and thirty after.
        var control = (UnityEngine.InputSystem.Controls.KeyControl)Keyboard.current[key];
        control.SetValue(1);
        EngineDriver.Run(2);
        control.SetValue(0);
        EngineDriver.Run(frames);
    }

    /// <summary>Takes up the item in reach with E and throws it at a point: the right button held to charge, then let go.</summary>
    internal static void PickUpAndThrow(Vector2 target)
    {
        Press("e", 2);
        // The mouse is moved onto the target's screen point before the right button goes down, so
        // the charge and the throw aim there.
        Mouse.current.position.SetValue(Camera.main.WorldToScreenPoint(target));
        Mouse.current.rightButton.SetValue(1); // charges
        // Thirty frames of charge, then sixty after release for the throw to land.
        EngineDriver.Run(30);
        Mouse.current.rightButton.SetValue(0); // and throws
        EngineDriver.Run(60);
    }

    /// <summary>Eats what the player holds: C held through the eat clip's bite and its end.</summary>
    internal static void Eat(Player player)
    {
        // Holding C alone does not finish eating here. The clip's OnEatAnim and OnEatEndEvent are
        // called directly while C is still held, and C is released only after both.
        var c = (UnityEngine.InputSystem.Controls.KeyControl)Keyboard.current["c"];
        c.SetValue(1);
        EngineDriver.Run(5);
        player.Attack.playerAnimation.OnEatAnim(); // the eat clip's bite
        EngineDriver.Run(2);
        player.Attack.playerAnimation.OnEatEndEvent(); // and its end
        c.SetValue(0);
        EngineDriver.Run(2);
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
            // The joined player is placed 5 below the host's player, which starts at the origin.
            var mate = PlayerHost.Join(network, 1);
            mate.transform.position = new Vector3(0, -5, 0);
            EngineDriver.Frame();
            Assert.Equal((PlayerType.Local, PlayerType.Remote), (player.PlayerController.PlayerType, mate.PlayerController.PlayerType));
            var maxHealth = Database.Search<Data.LivingEntity>("Entity_Player").Stats[StatType.MaxHealth];
            // If the row's MaxHealth is 100, the king expects 130 and the joined player 100.
            Assert.Equal((maxHealth * 1.3f, maxHealth), (player.Stat.MaxHealth.Value, mate.Stat.MaxHealth.Value)); // the host's player, id 0, is king

            // Speed and stats are read before moving, so the expected values come from the
            // starting stats.
            var (speed, stat) = (player.Stat.MoveSpeed.Value, player.PlayerStat);
            var d = (UnityEngine.InputSystem.Controls.KeyControl)Keyboard.current["d"];
            d.SetValue(1);
            EngineDriver.Run(30); // half a second
            d.SetValue(0);
            EngineDriver.Frame();
            // Half a second at MoveSpeed moves x by speed/2 and leaves y at 0; a speed of 5 ends
            // at x 2.5. Both axes are compared to three decimals.
            Assert.Equal((MathF.Round(speed / 2, 3), 0f), (MathF.Round(player.transform.position.x, 3), MathF.Round(player.transform.position.y, 3)));
            Press("space", 30);
            // The roll distance is RollDistance times the smaller of speed/2 and MaxRollDistance,
            // measured from where the walk ended and checked to two decimals.
            Assert.Equal(stat.RollDistance.Value * Mathf.Min(speed / 2, stat.MaxRollDistance), Mathf.Abs(player.transform.position.x - speed / 2), 2);
        }
        finally
        {
            // Disabled before Stop, so the next test starts with the map off.
            Controls.Instance.Player.Disable();
            PlayerHost.Stop(network, prefab);
        }
    }

    /// <summary>A melee wave monster's prefab (inactive): it chases its target and swings an arc at it.</summary>
    internal static GameObject MonsterPrefab(string id, Type enemy = null)
    {
        var go = new GameObject(id);
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("Monster");
        go.AddComponent<NetworkIdentity>();
        go.AddComponent<CircleCollider2D>().radius = 0.4f;
        go.AddComponent<Rigidbody2D>().gravityScale = 0;
        // The sprite child carries the animator, its network animator and the trigger whose Attack
        // the wave test calls as the clip's hit.
        var sprite = new GameObject("Sprite", typeof(Animator), typeof(CustomNetworkAnimator), typeof(EnemyAnimationTrigger));
        sprite.transform.SetParent(go.transform, false);
        var entity = go.AddComponent<LivingEntity>();
        entity.SetId(id);
        entity.AdditiveCollider2Ds = new Collider2D[0];
        PlayerHost.Serialized(entity, "spriteTransform", sprite.transform);
        // The last component defaults to the plain Enemy; a subtype such as TimeAttackEnemy is
        // added in its place.
        foreach (var part in new[] { typeof(Movements.Chase), typeof(SearchTarget), typeof(Attacks.MonsterArcAttack), typeof(EnemyAnimation), typeof(Movements.FlipByAgent), enemy ?? typeof(Enemy) })
            go.AddComponent(part);
        // The arc attack targets players.
        PlayerHost.Serialized(go.GetComponent<Attacks.MonsterArcAttack>(), "_targetType", EntityType.Player);
        return go;
    }

    [Fact]
    public void AWavesMonsterWalksToThePlayerAndHitsItAgainAndAgainForItsDamageLessArmour()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        var monsterPrefab = MonsterPrefab("Entity_MeleeMonster_03");
        var goal = new GameObject("Goal"); // the wave's goal text
        // The goal UI gets its text fields while inactive and is switched on before the wave
        // object exists.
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
            // Both line points are (4, 0), so the one monster spawns 4 units right of the origin
            // wherever on the line it is placed.
            spawn.spawnHandler = new Wave.SpawnPosition.Shape.Line { points = new[] { new Vector2(4, 0), new Vector2(4, 0) } };
            NetworkServer.Spawn(wave.gameObject); // the scene's network object, spawned with the server
            // The director plays the one-track timeline whose 0.5 second spawn clip spawns a
            // single monster.
            wave.GetComponent<UnityEngine.Playables.PlayableDirector>().playableAsset = timeline;
            wave.StartWave();
            EngineDriver.Run(2); // the wave starts on the host's client, its spawn clip spawns in the next frame
            var monster = Object.FindFirstObjectByType<Enemy>();
            var attack = monster.GetComponent<Attack>();
            // Armour 20 is expected to cut damage by 20%; with an attack damage of 10, hit is 8.
            player.Stat.Armor.AddStatModifier(new StatModifierFix(player, 20, StatOrderType.Plus)); // armour it wears
            var hit = monster.GetComponent<LivingEntity>().Stat.AttackDamage.Value * (1 - 0.2f);

            var health = new List<float>();
            // The loop runs at most 900 frames and stops once two hits are recorded.
            for (var frame = 0; frame < 900 && health.Count < 2; frame++)
            {
                EngineDriver.Frame();
                // On each frame the attack is Attacking, the test fires the hit and end events
                // itself, then records health one frame later. With max 100 and hit 8, it records
                // 92 and then 84.
                if (attack.Status != AttackStatus.Attacking) continue;
                monster.GetComponentInChildren<EnemyAnimationTrigger>().Attack(); // the attack clip's hit
                ((Attacks.IMonsterAttack)attack).EndAttackAniAction(); // and its end
                EngineDriver.Frame(); // the hit's RPC reaches the host's client
                health.Add(player.Health);
            }

            // The monster must have walked from x 4 to within its chase range of the player.
            Assert.True(Vector2.Distance(monster.transform.position, player.transform.position) <= monster.SearchTarget.ChaseRange);
            Assert.Equal(new[] { player.Stat.MaxHealth.Value - hit, player.Stat.MaxHealth.Value - 2 * hit }, health); // its damage less 20% armour a hit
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
    public void EatingAHealPotionHealsItsHolderByItsAmountAndEatingATeamMatesTombstoneRevivesIt()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        Controls.Instance.Player.Enable();
        try
        {
            var player = NetworkClient.localPlayer.GetComponent<Player>();
            // A fixed starting health, so the expected value is 40 plus the row's heal amount.
            player.Health = 40;
            var go = new GameObject("Item_HealPotion");
            go.SetActive(false);
            // The potion lies 0.3 right of the player, where E takes it up.
            go.transform.position = new Vector3(0.3f, 0, 0);
            var potion = go.AddComponent<Item>();
            (potion.id, potion.itemSpriteTransform) = ("Item_HealPotion", go.transform);
            // A bare object serves as the heal event's effect prefab.
            PlayerHost.Serialized(go.AddComponent<HealPotionItemEvent>(), "healEffectPrefab", new GameObject("HealEffect"));
            go.SetActive(true);
            NetworkServer.Spawn(go);
            EngineDriver.Frame();

            Press("e", 5);
            Assert.Same(potion, player.ItemHolder.HoldingItem);
            Eat(player);

            Assert.Equal(40 + Database.Search<Data.BuffHandle>("Item_HealPotion").ApplyHealAmount, player.Health);
            Assert.False(player.ItemHolder.IsHoldingItem);
            Assert.True(potion.IsWillRemove);

            var mate = PlayerHost.Join(network, 1);
            // The mate stands 0.4 left of the player; the 1000 damage below kills it.
            mate.transform.position = new Vector3(-0.4f, 0, 0);
            EngineDriver.Run(2);
            mate.TakeDamage(new AttackEvent(player, 1000f));
            EngineDriver.Run(5); // it leaves its tombstone
            // E now takes up the mate's tombstone, the nearest item left.
            Press("e", 5);
            Assert.Same(mate.Tombstone.GetComponent<Item>(), player.ItemHolder.HoldingItem);
            Eat(player);

            Assert.False(mate.IsDead);
            // Revived health is MaxHealth times HealRatioOnRevive; 100 and 0.5 would give 50.
            Assert.Equal(mate.Stat.MaxHealth.Value * mate.PlayerStat.HealRatioOnRevive.Value, mate.Health);
        }
        finally
        {
            Controls.Instance.Player.Disable();
            PlayerHost.Stop(network, prefab);
        }
    }

    [Fact]
    public void ABombThePlayerThrowsExplodesWhereItLandsAndGoes()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        Controls.Instance.Player.Enable();
        // The explosion manager is given an inactive blast particle system as its prefab, then
        // spawned on the server.
        var explosions = new GameObject("Explosions", typeof(ExplosionManager)); // the scene's, with its blast's particles
        var blast = new GameObject("Explosion").AddComponent<ParticleSystem>();
        blast.gameObject.SetActive(false);
        PlayerHost.Serialized(explosions.GetComponent<ExplosionManager>(), "explosionPrefab", blast);
        NetworkServer.Spawn(explosions);
        // The loaded asset itself is changed here, and finally destroys it.
        var bomb = Resources.Load<GameObject>("Item_Bomb"); // the prefab its row names: a bomb entity that explodes as it lands
        bomb.SetActive(false);
        bomb.AddComponent<NetworkIdentity>();
        var item = bomb.AddComponent<Item>();
        (item.id, item.itemSpriteTransform) = ("Item_Bomb", new GameObject("Sprite").transform);
        item.itemSpriteTransform.SetParent(bomb.transform, false);
        // The entity id links the bomb to its Entity_Bomb_20 row, whose attack the expected damage
        // uses.
        bomb.AddComponent<Entity>().SetId("Entity_Bomb_20");
        bomb.AddComponent<BreakHandle>();
        var explosion = bomb.AddComponent<ExplosionHandle>();
        PlayerHost.Serialized(explosion, "explosionStartPos", bomb.transform);
        PlayerHost.Serialized(bomb.AddComponent<ThrowExplosionItem>(), "explosionHandle", explosion);
        var player = NetworkClient.localPlayer.GetComponent<Player>();
        // The bomb is spawned 0.3 right of the player's centre, in reach of E.
        var thrown = Database.Search<Data.Items.Item>("Item_Bomb").Spawn(player.CenterPos + new Vector2(0.3f, 0));
        try
        {
            EngineDriver.Frame();
            var health = player.Health;
            PickUpAndThrow(new Vector2(3, 0));

            // The bomb entity's row attacks players: the thrower, in its blast's range, takes its attack times the bomb's damage.
            Assert.Equal(health - player.Stat.AttackDamage.BaseValue * Database.Search<Data.Items.Explosive>("Item_Bomb").Damage, player.Health);
            Assert.True(thrown.IsWillRemove);
            // Once exploded, the bomb is marked for removal and is no longer in ItemManager's
            // list.
            Assert.DoesNotContain(thrown, ItemManager.Items);
        }
        finally
        {
            // The mouse goes back to zero, so later tests don't start over this target.
            Mouse.current.position.SetValue(Vector2.zero);
            Controls.Instance.Player.Disable();
            foreach (var o in new Object[] { explosions, blast.gameObject, bomb }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }

    [Fact]
    public void AGunThePlayerTakesAddsItsOwnStatBesideItsRanks()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        // The MP5K's animator asset gets the Attack 1 override in place.
        PlayerHost.AttackAnimator(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<AnimatorOverrideController>("Item_MP5K").WaitForCompletion());
        var gun = new GameObject("Item_MP5K").AddComponent<Items.Gun>();
        gun.Data = Database.Search<Data.Weapons.Weapon>("Item_MP5K");
        NetworkServer.Spawn(gun.gameObject); // the server rolls its rank
        var player = NetworkClient.localPlayer.GetComponent<Player>();
        try
        {
            EngineDriver.Frame(); // the host's client starts it
            // The gun is handed to the player only after a frame has started it on the host's
            // client.
            gun.SetPlayer(player);
            EngineDriver.Frame();

            var hardness = player.Stat[StatType.WeaponHardness];
            // Only the gun's own +1 separates Value from BaseValue, so the rolled rank must leave
            // weapon hardness alone.
            Assert.Equal(hardness.BaseValue + 1, hardness.Value); // the MP5K's own +1
        }
        finally
        {
            Object.Destroy(gun.gameObject);
            PlayerHost.Stop(network, prefab);
        }
    }

    [Fact]
    public void TheLocalPlayersGunShootsAMonsterWhereTheMouseIsForItsDamageAndReloads()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        Controls.Instance.Player.Enable();
        var bullet = new GameObject("NormalBullet"); // the scene bullet manager's prefab
        bullet.SetActive(false);
        bullet.AddComponent<Bullet>();
        // A bare Bullet prefab is registered for NormalBullet; finally clears the list again.
        BulletManager.Instance.bulletPrefabs.Add(new BulletManager.BulletPrefab(BulletType.NormalBullet) { Prefab = bullet });
        PlayerHost.AttackAnimator(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<AnimatorOverrideController>("Item_MP5K").WaitForCompletion());
        var gun = new GameObject("Item_MP5K").AddComponent<Items.Gun>();
        gun.Data = Database.Search<Data.Weapons.Weapon>("Item_MP5K");
        NetworkServer.Spawn(gun.gameObject); // the server rolls its rank
        var player = NetworkClient.localPlayer.GetComponent<Player>();
        var monster = new GameObject("Monster");
        monster.SetActive(false);
        // The monster stands 3 right of the player's centre, on the mouse's aim.
        monster.transform.position = player.CenterPos + new Vector2(3, 0);
        monster.layer = LayerMask.NameToLayer("Monster");
        monster.AddComponent<CircleCollider2D>().radius = 0.4f;
        var entity = monster.AddComponent<LivingEntity>();
        entity.SetId("Entity_MeleeMonster_03");
        entity.AdditiveCollider2Ds = new Collider2D[0];
        PlayerHost.Serialized(entity, "spriteTransform", monster.transform);
        monster.SetActive(true);
        NetworkServer.Spawn(monster);
        try
        {
            EngineDriver.Frame(); // the host's client starts them
            gun.SetPlayer(player);
            var told = new List<(int, int)>();
            // Each ammo change is recorded as (current, max).
            gun.OnAmmoUpdated += (current, max) => told.Add((current, max)); // the count and the magazine size
            var (hand, health) = (player.Attack.playerAnimation.handAnimator, entity.Health);
            // The mouse is put on the monster's screen point. A two-frame click sets the hand
            // animator's Attack flag, which is checked before the shot clip's event is fired by
            // hand.
            Mouse.current.position.SetValue(Camera.main.WorldToScreenPoint(monster.transform.position));
            Mouse.current.leftButton.SetValue(1);
            EngineDriver.Run(2);
            Mouse.current.leftButton.SetValue(0);
            Assert.True(hand.GetBool("Attack"));
            player.Attack.DoAttack(); // the shot clip's event
            EngineDriver.Run(60); // the bullet flies, the gun cools

            // One bullet hits, so the monster loses exactly the player's weapon damage, and the
            // magazine drops by one.
            Assert.Equal(health - player.GetWeaponDamage(), entity.Health);
            Assert.Equal(gun.MaxAmmo - 1, gun.CurrentAmmo);
            // R sets the hand's Reload flag; the reload clip's event, fired by hand, refills the
            // magazine.
            Press("r", 5);
            Assert.True(hand.GetBool("Reload"));
            player.GetComponent<PlayerReload>().Reload(); // the reload clip's event
            Assert.Equal(gun.MaxAmmo, gun.CurrentAmmo);
            // Exactly two updates are expected. A 30-round magazine gives (29, 30) after the shot
            // and (30, 30) after the reload.
            Assert.Equal(new[] { (gun.MaxAmmo - 1, gun.MaxAmmo), (gun.MaxAmmo, gun.MaxAmmo) }, told);
        }
        finally
        {
            Mouse.current.position.SetValue(Vector2.zero);
            Controls.Instance.Player.Disable();
            BulletManager.Instance.bulletPrefabs.Clear();
            foreach (var o in new Object[] { bullet, gun.gameObject, monster }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }

    [Fact]
    public void AWriggleRaisesTheCameraByItsOffsetAndPutsItBackWhenItEnds()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        Controls.Instance.Player.Enable();
        Object.Destroy(Object.FindAnyObjectByType<CinemachineCamera>().gameObject); // the scene's follow camera, for one aimed above its target
        var follow = new GameObject("CinemachineCamera");
        follow.SetActive(false);
        follow.AddComponent<Unity.Cinemachine.CinemachineCamera>();
        var composer = follow.AddComponent<Unity.Cinemachine.CinemachinePositionComposer>();
        // The composer's base offset is 1 above its target.
        composer.TargetOffset = new Vector3(0, 1, 0);
        follow.AddComponent<CinemachineCamera>();
        follow.SetActive(true);
        // WiggleUI gets a Content child, a gauge slider and three images each for keyboard and
        // gamepad.
        var wiggle = new GameObject("WiggleUI", typeof(RectTransform));
        new GameObject("Content").transform.SetParent(wiggle.transform);
        var wiggleUI = wiggle.AddComponent<WiggleUI>();
        PlayerHost.Serialized(wiggleUI, "wriggleGaugeSlider", wiggle.AddComponent<UnityEngine.UI.Slider>());
        foreach (var images in new[] { "keyboardWiggleImages", "gamepadWiggleImages" })
            PlayerHost.Serialized(wiggleUI, images, Enumerable.Range(0, 3).Select(i => new GameObject("Image").AddComponent<UnityEngine.UI.Image>()).ToArray());
        try
        {
            EngineDriver.Run(2);
            var player = NetworkClient.localPlayer.GetComponent<Player>();
            // TargetYOffsetValue 2 is added to the composer's base offset of 1, which the
            // assertion reads as 3.
            player.GetComponent<PlayerWriggle>().StartWriggle(new WriggleInfo { PlayerWriggleStrength = 1, TargetYOffsetValue = 2, OrthographicSizeValue = 5, IsNoNeedHeld = true }, null);
            EngineDriver.Run(30);
            Assert.Equal(3f, composer.TargetOffset.y, 3);

            // Once the wriggle ends, the offset returns to its base of 1.
            Press("a", 60); // one wriggle fills the gauge
            Assert.False(player.GetComponent<PlayerWriggle>().IsWriggling);
            Assert.Equal(1f, composer.TargetOffset.y, 3);
        }
        finally
        {
            Controls.Instance.Player.Disable();
            foreach (var o in new Object[] { follow, wiggle }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }

    [Fact]
    public void AMonsterOnItsOwnAttackTimingSwingsAtAPlayerInReach()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        // The monster is a TimeAttackEnemy in place of Enemy, instantiated from the prefab and
        // activated only after it has been moved.
        var monsterPrefab = MonsterPrefab("Entity_MeleeMonster_03", typeof(TimeAttackEnemy));
        var monster = Object.Instantiate(monsterPrefab);
        try
        {
            var player = NetworkClient.localPlayer.GetComponent<Player>();
            // The monster stands 1 unit right of the player.
            monster.transform.position = player.transform.position + new Vector3(1, 0, 0);
            monster.SetActive(true);
            NetworkServer.Spawn(monster);
            var attack = monster.GetComponent<Attack>();

            var attacked = false;
            // The loop runs at most 300 frames and ends on the first frame the attack is
            // Attacking.
            for (var frame = 0; frame < 300 && !attacked; frame++)
            {
                EngineDriver.Frame();
                attacked = attack.Status == AttackStatus.Attacking;
            }

            Assert.True(attacked); // its attack is idle and ready, so it swings
        }
        finally
        {
            Object.Destroy(monster);
            Object.Destroy(monsterPrefab);
            PlayerHost.Stop(network, prefab);
        }
    }

    [Fact]
    public void AShoulderCheckRollThrowsAMonsterItRunsIntoAwayFromTheRoller()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        Controls.Instance.Player.Enable();
        // Spawns the scene's TraitManager; it and its trait prefab are destroyed in finally.
        var (scene, traitPrefab) = PlayerHost.TraitScene();
        var player = NetworkClient.localPlayer.GetComponent<Player>();
        var monsterPrefab = MonsterPrefab("Entity_MeleeMonster_03");
        var monster = Object.Instantiate(monsterPrefab, player.CenterPos + new Vector2(0.6f, 0), Quaternion.identity); // just ahead on the right
        monster.SetActive(true);
        NetworkServer.Spawn(monster);
        try
        {
            EngineDriver.Frame(); // the host's client starts them
            // The trait is made permanent before it is added to the player's traits.
            var trait = Traits.TraitManager.CreateTrait(Database.Search<Data.Traits.Trait>("Trait_ShoulderCheck"));
            trait.TraitType = Traits.TraitType.Permanent;
            player.TraitHolder.AddTrait(trait);
            EngineDriver.Frame();
            var start = monster.transform.position.x;
            // D is held through the whole Press, so the roll goes right, and it is released only
            // afterwards.
            var d = (UnityEngine.InputSystem.Controls.KeyControl)Keyboard.current["d"];
            d.SetValue(1); // rolls to the right, into the monster
            Press("space", 30);
            d.SetValue(0);
            Assert.True(monster.transform.position.x > start + 0.5f); // thrown on ahead, not back past the roller
        }
        finally
        {
            Controls.Instance.Player.Disable();
            foreach (var o in new Object[] { monster, monsterPrefab, scene, traitPrefab }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }
}
