using CyvaVan.Data;
using UnityEngine;

namespace Data.RoomEvents
{
    /// <summary>
    /// A room event: the map it belongs to, the days it may appear (y -1: from x on), how often it
    /// may come (-1: without end), its weight and the ids of the items it puts in the room.
    /// </summary>
    public class RoomEvent : ISheetData
    {
        [PrimaryKey] public string Id;
        public MapContainer.MapEnum MapEnum;
        public Vector2Int AppearWave;
        public int MaxCount = -1;
        public int Ratio;
        public string[] Items = { };
    }
}
