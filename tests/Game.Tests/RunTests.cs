using System;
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
    [Fact]
    public void TheWaveManagerStartsTheDaysWaveThoughTheHostsPlayerWasReadyBeforeItStarted()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab); // as on entering the game scene, the player is ready before the scene's objects start
        var scene = new GameObject("Waves", typeof(NetworkIdentity), typeof(PlayableDirector));
        scene.SetActive(false);
        scene.AddComponent<DayCycleManager>().IsPaused = true; // the day holds still
        var day = ScriptableObject.CreateInstance<TimelineAsset>();
        day.CreateTrack<Wave.Day.DayTrack>(); // the wave "None"
        var waves = scene.AddComponent<WaveManager>();
        PlayerHost.Serialized(waves, "waveData", new[] { day });
        scene.SetActive(true);
        NetworkServer.Spawn(scene);
        EngineDriver.Run(2); // it starts
        try
        {
            Assert.Same(day, waves.PlayableDirector.playableAsset);
            Assert.Equal("None", waves.CurrentWaveInfo.Data.Id);
        }
        finally
        {
            PlayerManager.OnLocalPlayerInitialized -= (Action)Delegate.CreateDelegate(typeof(Action), waves, "InitializeEvents");
            Object.Destroy(scene);
            PlayerHost.Stop(network, prefab);
        }
    }

    [Fact]
    public void AnOreThePlayerPicksUpAndThrowsIntoAnOreSlotPaysItsSessionAndEndsIt()
    {
        var prefab = PlayerHost.Prefab();
        var network = PlayerHost.Start(prefab);
        Controls.Instance.Player.Enable();
        var canvas = new GameObject("DisplayText", typeof(DisplayTextCanvas)); // the scene's text canvas shows the ore paid
        NetworkServer.Spawn(canvas);
        var ore = Resources.Load<GameObject>("Item_OreItem"); // the prefab its row names
        ore.SetActive(false);
        var item = ore.AddComponent<Item>();
        (item.id, item.itemSpriteTransform) = ("Item_OreItem", new GameObject("Sprite").transform);
        item.itemSpriteTransform.SetParent(ore.transform, false);
        ore.AddComponent<NetworkIdentity>();
        ore.AddComponent<GroundAddResourceItem>();
        var slot = new GameObject("OreSlot"); // a vending machine's or a merchant's
        slot.SetActive(false);
        slot.AddComponent<NetworkIdentity>();
        var detector = slot.AddComponent<CircleDetector>();
        detector.FilterById.Value = true;
        var slotPrefab = slot.AddComponent<ItemDetector.OreCollector>();
        PlayerHost.Serialized(slotPrefab, "circleDetector", detector);
        PlayerHost.Serialized(slotPrefab, "ignoreWithoutPreviousHolder", true);
        var collector = NetworkPoolManager.Get(slotPrefab, new Vector3(3, 0, 0), Quaternion.identity);
        var ended = 0;
        collector.OnSessionEnded += _ => ended++;
        collector.StartSession(1); // the price
        var player = PlayerManager.LocalPlayer;
        CyvaVan.Data.Database.Search<Data.Items.Item>("Item_OreItem").Spawn(player.CenterPos + new Vector2(0.3f, 0));
        var (pickup, mouse) = ((UnityEngine.InputSystem.Controls.KeyControl)Keyboard.current["e"], Mouse.current);
        try
        {
            EngineDriver.Frame();
            pickup.SetValue(1);
            EngineDriver.Run(2);
            pickup.SetValue(0);
            mouse.position.SetValue(Camera.main.WorldToScreenPoint(collector.transform.position));
            mouse.rightButton.SetValue(1); // charges
            EngineDriver.Run(30);
            mouse.rightButton.SetValue(0); // and throws
            EngineDriver.Run(60);

            Assert.Equal(1, ended);
            Assert.Same(player, collector.LastCollectedPlayer);
        }
        finally
        {
            mouse.position.SetValue(Vector2.zero);
            Controls.Instance.Player.Disable();
            foreach (var o in new Object[] { canvas, ore, slot, collector.gameObject }) Object.Destroy(o);
            PlayerHost.Stop(network, prefab);
        }
    }
}
