using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

public class BotTests
{
    /// <summary>An object as its prefab or scene holds it: inactive while its parts are set, then woken.</summary>
    private static T Make<T>(string name, Vector3 position, System.Action<GameObject> parts) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        parts(go);
        go.SetActive(true);
        return go.GetComponent<T>();
    }

    private static void Entity(GameObject go, string id)
    {
        var entity = go.AddComponent<LivingEntity>();
        entity.SetId(id);
        entity.AdditiveCollider2Ds = new Collider2D[0];
        PlayerHost.Serialized(entity, "spriteTransform", go.transform);
    }

    [Fact]
    public void TheLobbyBotSwitchFillsTheRunWithAIBotsThatFetchAWeaponAndFightAMonster()
    {
        var prefab = PlayerHost.Prefab();
        Object.DontDestroyOnLoad(prefab); // a prefab asset is in no scene
        prefab.AddComponent<UnityEngine.AI.NavMeshObstacle>();
        PlayerHost.Serialized(prefab.GetComponent<PlayerObjectController>(), "playerColors", new Color[5]); // a colour per seat
        UnityEngine.Events.UnityAction<Scene, LoadSceneMode> gameMerge = (scene, _) =>
        {
            new GameObject("Main Camera", typeof(Camera)).tag = "MainCamera"; // each scene's camera
            if (scene.name != "GameMerge") return; // and the game's managers, follow camera and arena
            Make<Transform>("Managers", Vector3.zero, go =>
            {
                go.AddComponent<WarningRangeManager>();
                go.AddComponent<GameStateManager>();
                go.AddComponent<DayCycleManager>().IsPaused = true; // the day holds still
            });
            Make<Unity.Cinemachine.CinemachineCamera>("CinemachineCamera", Vector3.zero, go =>
            {
                go.AddComponent<Unity.Cinemachine.CinemachineCamera>();
                go.AddComponent<Unity.Cinemachine.CinemachinePositionComposer>();
                go.AddComponent<global::CinemachineCamera>();
            });
            var bound = Make<BoxCollider2D>("WorldBound", Vector3.zero, go => go.AddComponent<BoxCollider2D>().tag = "WorldBound");
            (bound.size, bound.isTrigger) = (new Vector2(16, 16), true);
        };
        SceneManager.sceneLoaded += gameMerge;
        var network = PlayerHost.Start(prefab);
        try
        {
            network.ServerChangeScene("Lobby");
            EngineDriver.Run(2);
            var lobby = Make<LobbyManager>("LobbyManager", Vector3.zero, go => go.AddComponent<LobbyManager>());
            Make<GameStartController>("Countdown", Vector3.zero, go => { go.AddComponent<TextMeshProUGUI>(); go.AddComponent<LanguageText>(); go.AddComponent<GameStartController>(); });
            var botSwitch = Make<LivingEntity>("BotSwitch", new Vector3(0, 3, 0), go =>
            {
                go.AddComponent<CircleCollider2D>();
                var item = go.AddComponent<Item>();
                (item.id, item.itemSpriteTransform) = ("Item_BotSwitch", go.transform);
                Entity(go, "Entity_BotSwitch");
                var trigger = go.AddComponent<DamagedTriggerAIItem>();
                trigger.Data = new Data.Items.Hit { Id = "Item_BotSwitch" };
                var text = new GameObject("Text", typeof(TextMeshProUGUI));
                text.transform.SetParent(go.transform);
                PlayerHost.Serialized(trigger, "_text", text.AddComponent<UpdatableText>());
                PlayerHost.Serialized(trigger, "_electricty", new GameObject("Electricity"));
                PlayerHost.Serialized(trigger, "_eye", new GameObject("Eye"));
            });
            NetworkServer.Spawn(lobby.gameObject);
            NetworkServer.Spawn(botSwitch.gameObject);
            EngineDriver.Run(2);

            LivingEntityManager.Instance.TakeDamage(new AttackEvent { attacker = PlayerManager.LocalPlayer, target = botSwitch, damage = 1 });
            lobby.ServerAddReadyPlayer(0);
            EngineDriver.Run(5 * 60 + 5); // the countdown, then the scene change

            Assert.Equal("GameMerge", SceneManager.GetActiveScene().name);
            Assert.Equal(new[] { (0, false), (1, true), (2, true), (3, true), (4, true) }, PlayerManager.Players.Select(x => (x.PlayerId, x.Player.IsAI)));
            var bots = PlayerManager.Players.Skip(1).Select(x => x.Player).ToArray();
            Assert.Equal(new[] { "Bot 1", "Bot 2", "Bot 3", "Bot 4" }, bots.Select(x => x.PlayerObjectController.Username));
            Assert.All(bots, x => Assert.NotNull(x.PlayerController.AIPlayerController));
            Assert.All(bots, x => Assert.Equal(80f, x.Stat.Armor.Value)); // fixed beside one human
            var starts = bots.Select(x => x.transform.position).ToArray();
            var monster = Make<LivingEntity>("Monster", new Vector3(3, 0, 0), go => // a wave's monster
            {
                go.layer = LayerMask.NameToLayer("Monster");
                go.AddComponent<CircleCollider2D>().radius = 0.4f;
                go.AddComponent<Rigidbody2D>().gravityScale = 0;
                Entity(go, "Entity_MeleeMonster_03");
            });
            var wrench = Make<Item>("Item_Wrench", new Vector3(-2, 0, 0), go =>
            {
                var item = go.AddComponent<Item>();
                (item.id, item.itemSpriteTransform) = ("Item_Wrench", go.transform);
                go.AddComponent<WeaponItemEvent>();
                go.AddComponent<Items.Sword>();
            });
            NetworkServer.Spawn(monster.gameObject);
            NetworkServer.Spawn(wrench.gameObject);
            var picked = false;
            for (var i = 0; i < 300 && !(picked && monster.Health < 10); i++)
            {
                EngineDriver.Run(10);
                foreach (var bot in bots.Where(x => x.Attack.IsAttack)) bot.Attack.DoAttack(); // the swing clip's hit event
                picked |= bots.Any(x => x.ItemHolder.HoldingItem == wrench);
            }

            Assert.All(bots.Zip(starts), x => Assert.NotEqual(x.Second, x.First.transform.position));
            Assert.True(picked);
            Assert.True(monster.Health < 10);
            foreach (var bot in bots) bot.Stat.Armor.RemoveStatModifierFromSource(bot); // the fix goes when the human dies
            Assert.All(bots, x => Assert.Equal(x.Stat.Armor.BaseValue + 20, x.Stat.Armor.Value));
        }
        finally
        {
            PlayerManager.IsBotMode = false;
            SceneManager.sceneLoaded -= gameMerge;
            PlayerHost.Stop(network, prefab);
        }
    }
}
