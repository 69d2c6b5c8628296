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

    /// <summary>Takes the players into this area with its entrance timeline.</summary>
    public void Go()
    {
        NetworkSingleton<MapProductionDirector>.Instance.Play(this);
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
