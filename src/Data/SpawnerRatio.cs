using System.Collections.Generic;
using CyvaVan.Data;
using UnityEngine;

namespace Data
{
    /// <summary>
    /// Day spawn ratios keyed by the 1-based day ("-1" for the default): a min/max per spawner id.
    /// </summary>
    public class SpawnerRatio : ISheetData
    {
        [PrimaryKey] public string Id;
        public Dictionary<string, Vector2> Spawner;
    }
}
