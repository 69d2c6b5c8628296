using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data
{
    /// <summary>
    /// A status effect row: the flag it sets, its kind, the LastingEffects class named
    /// "{EnglishName}Effect", how many may stack and its effect prefab.
    /// </summary>
    public class StatusEffect : ISheetData
    {
        [PrimaryKey] public string Id;
        public string EnglishName;
        public global::StatusEffect StatusEffectEnum;
        public StatusEffectType StatusEffectType;
        public ItemType ItemType;
        public int MaxStack = 1;
        public LazyAddressable<GameObject> EffectPrefab;
    }
}
