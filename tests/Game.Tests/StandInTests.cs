using System.Collections.Generic;
using System.Linq;
using Mirror;
using Steam;
using Steam.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;
using UnityEngine.Timeline;
using UnityEngine.UI;
using Wave.Day;
using Wave.Spawn;
using Xunit;

public class StandInTests
{
    // What a prefab or scene holds in its serialized fields.
    private static void Serialized(object target, string field, object value)
    {
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
        var type = target.GetType();
        while (type.GetField(field, flags) == null) type = type.BaseType;
        type.GetField(field, flags).SetValue(target, value);
    }

    private static T Child<T>(Component parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    [Fact]
    public void AWaveCountsTheMonstersOfItsPrefabs()
    {
        var monster = new GameObject("Monster_Slime"); // a prefab: inactive, its identity on its root
        monster.SetActive(false);
        monster.AddComponent<NetworkIdentity>();
        var timeline = ScriptableObject.CreateInstance<TimelineAsset>();
        timeline.CreateTrack<DayTrack>().waveId = "Wave_1";
        var spawn = ((SpawnPlayableAsset)timeline.CreateTrack<SpawnTrack>().CreateClip<SpawnPlayableAsset>().asset).data;
        (spawn.count, spawn.prefabs) = (3, new[] { monster });
        var scene = new GameObject("WaveManager");
        scene.SetActive(false);
        scene.AddComponent<PlayableDirector>();
        var waves = scene.AddComponent<WaveManager>();
        Serialized(waves, "waveData", new[] { timeline });

        scene.SetActive(true);

        Assert.Equal(3, waves.GetWaveInfo(0).TotalCount);
        Object.DestroyImmediate(scene); // before its Start hooks the player's start
        Object.DestroyImmediate(monster);
    }
}
