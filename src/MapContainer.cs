/*
 * Maps each map kind to a scene Map, configured as a serialized list in the inspector. Lookups try
 * the dictionary first and fall back to the list, but only ChangeNomalMap writes the dictionary,
 * so for the other kinds the list is the real source. ChangeNomalMap keeps both in step for the
 * Normal entry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MapContainer : MonoBehaviour
{
    [Serializable]
    public struct MapStruct
    {
        public MapEnum MapEnum;
        public Map Map;
    }

    /// <summary>
    /// Serialized so it can be filled in the inspector; order matters because lookups take the
    /// first match.
    /// </summary>
    [SerializeField] private List<MapStruct> _maps = new();

    private Dictionary<MapEnum, Map> _mapDictionary = new();

    // ReSharper disable once InconsistentNaming
    public enum MapEnum
    {
        Normal,
        Haven,
        Hell,
        Treasure,
        MoleHole,
        MoleRoom
    }

    /// <summary>
    /// An unlisted kind makes Find return a default struct, so the result is null.
    /// </summary>
    public Map GetMap(MapEnum mapEnum)
    {
        var map = _mapDictionary.GetValueOrDefault(mapEnum);
        if (map == null)
        {
            map = _maps.Find(x => x.MapEnum == mapEnum).Map;
        }

        return map;
    }

    /// <summary>
    /// Replaces only the first Normal entry; with no Normal entry, neither collection changes.
    /// </summary>
    public void ChangeNomalMap(Map map)
    {
        for (var i = 0; i < _maps.Count; i++)
        {
            if (_maps[i].MapEnum != MapEnum.Normal)
            {
                continue;
            }

            _mapDictionary[MapEnum.Normal] = map;
            _maps[i] = new MapStruct
            {
                MapEnum = MapEnum.Normal,
                Map = map
            };
            return;
        }
    }

    public MapEnum GetMapEnum(Map map)
    {
        for (var i = 0; i < _maps.Count; i++)
        {
            if (_maps[i].Map != map)
            {
                continue;
            }

            return _maps[i].MapEnum;
        }
        // Also reached for an unlisted map, so a null result here does not mean the map is Normal.
        return MapEnum.Normal;
    }
}
