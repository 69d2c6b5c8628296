/*
 * Data record for one spawner, keyed by Id. It holds a type, a day cycle, the spawned object and
 * its effect, a ratio, and day and night percentages.
 */
using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data
{
    public class Spawner : ISheetData
    {
        [PrimaryKey] public string Id;
        public SpawnerType Type;
        public DayCycleType SpawnCycle;
        public LazyAddressable<GameObject> SpawnEffect;
        public LazyResource<GameObject> SpawnObject;

        public float Ratio;
        public bool IsSpawnByPercent;
        public float DaySpawnPercent;
        public float NightSpawnPercent;
        
        public bool IsEnabled;
    }
}
