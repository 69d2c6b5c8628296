/*
 * Tracks the previous, current and queued maps and performs the switch between them. A caller
 * queues a map with SetNextMap, and GoNextMap then commits it. On the server it also clears plants
 * and NPCs, raises OnMapChanged and, for non-Normal maps, rolls a weighted room event whose item
 * spawns it tracks per event id. Every instance swaps the active map objects, the ambient and BGM
 * sounds, the world bound and the camera.
 */
using System.Collections.Generic;
using Data;
using Data.RoomEvents;
using Mirror;
using UnityEngine;
using ZLinq;

[SingletonLifeTime(LifeTime.Scene)]
public class MapManager : MonoSingleton<MapManager>
{
    private MapContainer _mapContainer;
    private Map _beforeMap;
    private Map _currentMap;
    private Map _nextMap;

    [SerializeField] private Map _firstMap;
    /// <summary>
    /// Times each room event has been chosen, keyed by id; Awake seeds every id at zero so
    /// CalculateRoomEvent can index it directly.
    /// </summary>
    private Dictionary<string, int> _mapCount = new();

    private SoundObject _ambientSoundObject;

    public MapContainer MapContainer => _mapContainer ??= GetComponent<MapContainer>();
    public Map BeforeMap => _beforeMap;
    /// <summary>
    /// Before any switch, the current map falls back to the serialized first map.
    /// </summary>
    public Map CurrentMap => _currentMap ??= _firstMap;
    public Map NextMap => _nextMap;

    public event System.Action<MapContainer.MapEnum> OnMapChanged;

    protected override void Awake()
    {
        base.Awake();
        
        foreach (var roomEvent in CyvaVan.Data.Database.GetAll<RoomEvent>())
        {
            if (_mapCount.ContainsKey(roomEvent.Id) == false)
            {
                _mapCount.Add(roomEvent.Id, 0);
            }
        }
    }

    /// <summary>
    /// A queued map wins: later calls return it unchanged until GoNextMap clears it.
    /// </summary>
    public Map SetNextMap(MapContainer.MapEnum mapEnum)
    {
        if (_nextMap != null)
        {
            return _nextMap;
        }
        _nextMap = MapContainer.GetMap(mapEnum);
        return _nextMap;
    }
    
    public void GoNextMap()
    {
        if (_nextMap == null)
            return;
        _beforeMap = CurrentMap;
        _currentMap = _nextMap;
        _nextMap = null;
        
        // Entity cleanup, the event, dropping a held player and day-cycle changes happen only on
        // the server.
        if (NetworkServer.active)
        {
            MonoSingleton<EntityManager>.Instance.LivingEntities.Where(x => x.EntityType == EntityType.Plant).ToList().ForEach(x => x.Kill());
            MonoSingleton<EntityManager>.Instance.LivingEntities.Where(x => x.EntityType == EntityType.Npc).ToList().ForEach(x => x.Kill());
            OnMapChanged?.Invoke(CurrentMap.MapEnum);
            
            if (PlayerManager.Daddy.ItemHolder.IsHoldingItem && PlayerManager.Daddy.ItemHolder.HoldingItem.Type == ItemType.Player)
            {
                PlayerManager.Daddy.ItemHolder.HoldingItem.Drop();
            }

            if (CurrentMap.MapEnum == MapContainer.MapEnum.Normal)
            {
                // Returning to the Normal map resumes the day cycle and sets the night wave for
                // the current day.
                DayCycleManager.Instance.IsPaused = false;
                DayCycleManager.Instance.SetWave(DayCycleManager.Instance.DayCount, DayCycleType.Night);
            }
            
        }
        
        // These visual, audio and camera steps run on every instance, server or not.
        BeforeMap.gameObject.SetActive(false);
        CurrentMap.gameObject.SetActive(true);
        
        // Stops the previous loop with a fade before starting the new map's ambient loop.
        _ambientSoundObject?.StopSound(true, 0.5f);
        _ambientSoundObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            AudioType = AudioType.Ambient,
            SoundEnum = CurrentMap.ambientSFX,
            Loop = true,
            Volume = 1
        });

        if (CurrentMap.Bgm != default)
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                AudioType = AudioType.BGM,
                SoundEnum = CurrentMap.Bgm,
                MinDistance = 0f,
                MaxDistance = 20,
                Loop = CurrentMap.isBgmLoop,
                Volume = 1
            });
        }

        WorldBound.Collider2D = CurrentMap.WorldBound;
        Define.CinemachineCamera.SetConfiner(CurrentMap.CameraBound);
        // The camera jumps to the bound's centre, so it does not pan across from the old map.
        Define.CinemachineCamera.Teleport(CurrentMap.CameraBound.bounds.center);
        Define.CinemachineCamera.CameraSetting = CurrentMap.CameraSetting;

        if (NetworkServer.active && CurrentMap.MapEnum != MapContainer.MapEnum.Normal)
        {
            var roomEvent = CalculateRoomEvent(CurrentMap);
            if (roomEvent != null)
            {
                CurrentMap.SpawnItems(roomEvent);
            }
        }
    }

    /// <summary>
    /// Candidates must match the map's kind and be available on the current day. A y of -1 admits
    /// any day whatever x is, and a MaxCount of -1 means unlimited picks.
    /// </summary>
    public RoomEvent CalculateRoomEvent(Map map)
    {
        var query = CyvaVan.Data.Database.GetAll<RoomEvent>().Where(x => x.MapEnum == map.MapEnum)
            .Where(x => x.AppearWave.x <= DayCycleManager.Instance.DayCount && x.AppearWave.y >= DayCycleManager.Instance.DayCount || x.AppearWave.y == -1)
            .Where(x => x.MaxCount > _mapCount[x.Id] || x.MaxCount == -1);
        var defaultRoomEvent = CyvaVan.Data.Database.Search<RoomEvent>("RoomEvent_Default");

        if (query.Count() == 0)
        {
            Debug.LogError($"RoomEvent is not exist. MapEnum : {map.MapEnum}");
            return defaultRoomEvent;
        }
        
        var totalRatio = query.Sum(x => x.Ratio);
        // With int arguments Range excludes the max, so targetValue runs from 0 to totalRatio.
        // With ratios 3 and 1, values 0–3 pick the first event and 4 picks the second.
        var targetValue = Random.Range(0, totalRatio + 1);
        var ratio = 0;
        foreach (var roomEvent in query)
        {
            ratio += roomEvent.Ratio;
            if (targetValue <= ratio)
            {
                // Only a chosen event is counted; returning the default event leaves every count
                // unchanged.
                _mapCount[roomEvent.Id]++;
                return roomEvent;
            }
        }
        
        return defaultRoomEvent;
    }
}
