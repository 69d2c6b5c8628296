using CyvaVan.Data;
using Data.RoomEvents;
using Mirror;
using UnityEngine;
using UnityEngine.Playables;

/// <summary>
/// One area of the game scene (the normal stage or a side room): its bounds, camera setting and
/// sounds, which MapManager applies when the area becomes current, and the timeline that takes the
/// players into it.
/// </summary>
public class Map : NetworkBehaviour
{
    public MapContainer.MapEnum MapEnum;
    public Collider2D WorldBound;
    public Collider2D CameraBound;
    public MapCameraSetting CameraSetting;
    public SoundEnum ambientSFX;
    public SoundEnum Bgm;
    public bool isBgmLoop = true;
    public PlayableAsset PlayableAsset;
    public Transform PlayerSpawnPoint;
    /// <summary>Where a room event's items appear, one per point in order (the area's centre when points run out).</summary>
    public Transform[] ItemSpawnPoints = { };

    /// <summary>Takes the players into this area with its entrance timeline.</summary>
    public void Go()
    {
        NetworkSingleton<MapProductionDirector>.Instance.Play(this);
    }

    /// <summary>Spawns (server) the items of the room event rolled for this area.</summary>
    [Server]
    public void SpawnItems(RoomEvent roomEvent)
    {
        for (int i = 0; i < roomEvent.Items.Length; i++)
        {
            var item = Database.Search<Data.Items.Item>(roomEvent.Items[i]);
            if (item == null) continue;
            item.Spawn(i < ItemSpawnPoints.Length ? ItemSpawnPoints[i].position : transform.position);
        }
    }

    /// <summary>
    /// The stage inside this area changed; the new bounds apply whenever this area becomes current.
    /// </summary>
    public void ChangeMapSetting(Collider2D worldBound, Collider2D cameraBound)
    {
        WorldBound = worldBound;
        CameraBound = cameraBound;
    }

    // Timeline signals of the entrance production; an area with its own production overrides them.
    public virtual void ProductionFunc(int index)
    {
    }

    public virtual void ProductionFunc2()
    {
    }
}
