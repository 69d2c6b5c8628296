/*
 * Data record keyed by Id for a shock wave, holding a radius, a force, an attack target type and
 * an effect prefab.
 */
using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data
{
    public class ShockWaveItem : ISheetData
    {
        public EntityType AttackTargetType;
        public LazyAddressable<GameObject> EffectPrefab;
        public float Force;
        [PrimaryKey] public string Id;
        public float Radius;
    }
}
