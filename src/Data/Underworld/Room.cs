using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data.Underworld
{
    /// <summary>
    /// An underworld room: its map prefab and how long its doors stay open.
    /// </summary>
    public class Room : ISheetData
    {
        [PrimaryKey] public string Id;
        public LazyAddressable<GameObject> Prefab;
        public float DoorLimitTime;
    }
}
