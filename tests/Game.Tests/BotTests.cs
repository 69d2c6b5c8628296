/*
 * Runs a whole host session from the lobby into a run with bots. First it sets up the player
 * prefab, a scene hook that adds scene objects on each load (and the game's managers in
 * GameMerge), and two hand-built item prefabs. In the Lobby the human clicks and punches the bot
 * switch, readies, and waits out the countdown. In GameMerge the test checks the four bots' flags,
 * names and armour, lets them reach a wrench and a monster, then kills the human and one bot and
 * waits for both to be revived. The finally block restores the mouse, input, bot mode and scene
 * hook, destroys what was built and stops the host.
 */
using System.Linq;
using CyvaVan.Data;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

public class BotTests
{
    /// <summary>The prefab of an item row (inactive, as a prefab asset is), with the parts it holds.</summary>
    private static Data.Items.Item ItemRow(string id, System.Action<GameObject> parts)
    {
        // Looks up the row, loads the prefab its path names and adds the networking and Item
        // components, with the prefab's own root as the item's sprite transform. The caller's
        // callback adds the rest, and the row is returned so the test can spawn copies with
        // row.Spawn.
        var row = Database.Search<Data.Items.Item>(id);
        var prefab = Resources.Load<GameObject>(row.Prefab.Path);
        prefab.AddComponent<NetworkIdentity>();
        var item = prefab.AddComponent<Item>();
        (item.id, item.itemSpriteTransform) = (id, prefab.transform);
        parts(prefab);
        return row;
    }

    [Fact]
    public void TheLobbyBotSwitchFillsTheRunWithAIBotsThatFetchAWeaponFightAMonsterAndReviveTheDead()
    {
        var prefab = PlayerHost.Prefab();
        // Runs on every scene load: each scene gets PlayerHost's scene objects, and GameMerge also
        // gets the game's managers, so the run starts with them present.
        UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneObjects = (scene, _) =>
        {
            PlayerHost.SceneObjects(new Vector2(16, 16));
            if (scene.name != "GameMerge") return; // and the game's managers
            var managers = new GameObject("Managers");
            managers.AddComponent<WarningRangeManager>();
            managers.AddComponent<GameStateManager>();
            managers.AddComponent<DayCycleManager>().IsPaused = true; // the day holds still
        };
        // Hooked before the host starts and before the Lobby and GameMerge loads, so each of those
        // loads runs it; the finally block unhooks it.
        SceneManager.sceneLoaded += sceneObjects;
        var network = PlayerHost.Start(prefab);
        // The Player action map is enabled for the mouse click and disabled again in the finally
        // block.
        Controls.Instance.Player.Enable();
        // The bot switch is a living entity with a trigger component; its text and the two child
        // objects are wired into the trigger's serialized fields under their own names.
        var botSwitch = ItemRow("Item_BotSwitch", go =>
        {
            go.AddComponent<CircleCollider2D>();
            var entity = go.AddComponent<LivingEntity>();
            entity.SetId("Entity_BotSwitch");
            // An empty array rather than null, as every hand-built entity in these tests sets it.
            entity.AdditiveCollider2Ds = new Collider2D[0];
            PlayerHost.Serialized(entity, "spriteTransform", go.transform);
            var trigger = go.AddComponent<DamagedTriggerAIItem>();
            var text = new GameObject("Text", typeof(TextMeshProUGUI), typeof(UpdatableText));
            text.transform.SetParent(go.transform);
            PlayerHost.Serialized(trigger, "_text", text.GetComponent<UpdatableText>());
            foreach (var part in new[] { "_electricty", "_eye" })
            {
                var child = new GameObject(part);
                child.transform.SetParent(go.transform);
                PlayerHost.Serialized(trigger, part, child);
            }
        });
        var wrench = ItemRow("Item_Wrench", go =>
        {
            go.AddComponent<WeaponItemEvent>();
            go.AddComponent<Items.Sword>();
        });
        // The wrench's attack override controller is loaded synchronously and handed to PlayerHost
        // before any swing.
        PlayerHost.AttackAnimator(UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<AnimatorOverrideController>("Item_Wrench").WaitForCompletion());
        // Declared outside try so the finally block can destroy it once it exists.
        GameObject monsterPrefab = null;
        try
        {
            network.ServerChangeScene("Lobby");
            EngineDriver.Run(2);
            var lobby = new GameObject("LobbyManager").AddComponent<LobbyManager>();
            var countdown = new GameObject("Countdown", typeof(TextMeshProUGUI), typeof(LanguageText));
            countdown.AddComponent<GameStartController>();
            NetworkServer.Spawn(lobby.gameObject);
            // The switch is spawned one unit left of the origin, and two frames let the host's
            // client start it.
            var switchItem = botSwitch.Spawn(new Vector2(-1, 0));
            EngineDriver.Run(2);

            var human = NetworkClient.localPlayer.GetComponent<Player>();
            // The mouse is placed over the switch on screen and its left button is held for two
            // frames, then released; the punch's hit is then fired by hand.
            Mouse.current.position.SetValue(Camera.main.WorldToScreenPoint(switchItem.transform.position));
            Mouse.current.leftButton.SetValue(1);
            EngineDriver.Run(2);
            Mouse.current.leftButton.SetValue(0);
            human.Attack.DoAttack(); // the punch clip's hit
            EngineDriver.Run(2);
            Assert.True(PlayerManager.IsBotMode);
            // Readies player 0; the 5 * 60 + 5 = 305 frames cover the countdown and the scene
            // change.
            lobby.ServerAddReadyPlayer(0);
            EngineDriver.Run(5 * 60 + 5); // the countdown, then the scene change

            Assert.Equal("GameMerge", SceneManager.GetActiveScene().name);
            // Player 0 is the human and ids 1 to 4 are bots, so the run is filled to five players.
            Assert.Equal(new[] { (0, false), (1, true), (2, true), (3, true), (4, true) }, PlayerManager.Players.Select(x => (x.PlayerId, x.Player.IsAI)));
            var bots = PlayerManager.Players.Skip(1).Select(x => x.Player).ToArray();
            Assert.Equal(new[] { "Bot 1", "Bot 2", "Bot 3", "Bot 4" }, bots.Select(x => x.PlayerObjectController.Username));
            Assert.All(bots, x => Assert.NotNull(x.PlayerController.AIPlayerController));
            Assert.All(bots, x => Assert.True(x.State.HasState(PlayerState.AI)));
            Assert.All(bots, x => Assert.Equal(80f, x.Stat.Armor.Value)); // fixed beside one human
            var starts = bots.Select(x => x.transform.position).ToArray();
            monsterPrefab = PlayerTests.MonsterPrefab("Entity_MeleeMonster_03"); // a wave's monster
            var monster = NetworkPoolManager.Get(monsterPrefab, new Vector3(3, 0, 0)).GetComponent<LivingEntity>();
            var weapon = wrench.Spawn(new Vector2(-2, 0));
            EngineDriver.Frame(); // the host's client starts them
            var (picked, health) = (false, monster.Health);
            // At most 300 rounds of 10 frames, 3000 frames in all, stopping once a bot has held
            // the wrench and the monster has lost health.
            for (var i = 0; i < 300 && !(picked && monster.Health < health); i++)
            {
                EngineDriver.Run(10);
                foreach (var bot in bots.Where(x => x.Attack.IsAttack)) bot.Attack.DoAttack(); // the swing clip's hit event
                // The |= keeps picked true once any bot has held the weapon, even if that bot
                // drops it later.
                picked |= bots.Any(x => x.ItemHolder.HoldingItem == weapon);
            }

            // Each bot has moved off its start position.
            Assert.All(bots.Zip(starts), x => Assert.NotEqual(x.Second, x.First.transform.position));
            Assert.True(picked);
            Assert.True(monster.Health < health);
            // Removing each bot's own armour modifier must leave BaseValue + 20, so a +20 from
            // some other source stays.
            foreach (var bot in bots) bot.Stat.Armor.RemoveStatModifierFromSource(bot); // the fix goes when the human dies
            Assert.All(bots, x => Assert.Equal(x.Stat.Armor.BaseValue + 20, x.Stat.Armor.Value));

            human = PlayerManager.Players[0].Player; // the run's own, made anew with the scene
            // 1000 damage is dealt with the monster as the attacker.
            foreach (var dead in new[] { human, bots[0] }) dead.TakeDamage(new AttackEvent(monster, 1000f)); // each leaves its tombstone
            // Loops until both are alive again or 3000 frames have passed; each round, eating bots
            // get their bite fired by hand.
            for (var i = 0; i < 300 && (human.IsDead || bots[0].IsDead); i++)
            {
                EngineDriver.Run(10);
                foreach (var bot in bots.Where(x => x.PlayerController.PlayerEat.IsEating)) bot.Attack.playerAnimation.OnEatAnim(); // the eat clip's bite
            }

            Assert.False(human.IsDead); // a bot ate each tombstone
            Assert.False(bots[0].IsDead);
            Assert.All(bots, x => Assert.True(x.State.HasState(PlayerState.AI)));
        }
        finally
        {
            // The order matters: mouse, action map, the static bot-mode flag and the scene hook
            // are reset, the loaded prefabs and monster prefab are destroyed, and the host with
            // its player prefab is stopped last.
            Mouse.current.position.SetValue(Vector2.zero);
            Controls.Instance.Player.Disable();
            PlayerManager.IsBotMode = false;
            SceneManager.sceneLoaded -= sceneObjects;
            foreach (var o in new Object[] { monsterPrefab, Resources.Load<GameObject>("Item_BotSwitch"), Resources.Load<GameObject>("Item_Wrench") }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }
}
