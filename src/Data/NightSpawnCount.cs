using System.Collections.Generic;
using CyvaVan.Data;
using UnityEngine;

namespace Data
{
    /// <summary>
    /// Night spawn counts keyed by the 1-based day: a min/max per spawner id.
    /// </summary>
    public class NightSpawnCount : ISheetData
    {
        [PrimaryKey] public string Id;
        public Dictionary<string, Vector2> Spawner;
    }
}
