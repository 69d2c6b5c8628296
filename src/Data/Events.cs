/*
 * Data record for one event, keyed by Id. It holds a prefab, a default ratio, enable and respawn
 * flags, a spawn zone name, and three arrays for ratio-increase conditions and values.
 */
using ObsaVik.Event.RabbitEvent;
using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data
{
    public class Events : ISheetData
    {
        public int DefaultRatio;
        public LazyResource<GameObject> EventPrefab;
        [PrimaryKey] public string Id;

        public bool IsRespawnable;

        public Vector3[] RatioConditionValue;
        public RatioIncreaseCondition[] RatioIncreaseCondition;
        public int[] RatioIncreaseValue;
        public bool IsEnabled;
        public string SpawnZone;
    }
}
