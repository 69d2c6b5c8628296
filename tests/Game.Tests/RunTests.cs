using System;
using Mirror;
using UnityEngine;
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
}
