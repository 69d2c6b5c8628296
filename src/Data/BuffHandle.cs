/*
 * Plain data record for one buff, with public fields and no behaviour. Its fields come in parallel
 * sets: the Apply* and AreaApply* sets each hold a buff type, an effect color and prefab, stat and
 * status-effect dictionaries, a status effect and a time. AreaApply* adds a radius and a target
 * EntityType, and the Area* set holds its own effect color, prefab and heal amount. Id carries the
 * PrimaryKey attribute.
 */
using System.Collections.Generic;
using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data
{
    public class BuffHandle : ISheetData
    {
        public BuffType ApplyBuffType;
        public Color ApplyEffectColor;
        public LazyAddressable<GameObject> ApplyEffectPrefab;
        public float ApplyHealAmount;
        public Dictionary<StatType, StatCalculate> ApplyStats;
        public Dictionary<global::StatusEffect, float> ApplyStatusAmount;
        public global::StatusEffect ApplyStatusEffect;
        public float ApplyTime;
        public BuffType AreaApplyBuffType;
        public Color AreaApplyEffectColor;
        public LazyAddressable<GameObject> AreaApplyEffectPrefab;
        public float AreaApplyRadius;
        public Dictionary<StatType, StatCalculate> AreaApplyStats;
        public Dictionary<global::StatusEffect, float> AreaApplyStatusAmount;
        public global::StatusEffect AreaApplyStatusEffect;
        public EntityType AreaApplyTargetType;
        public float AreaApplyTime;
        public Color AreaEffectColor;
        public LazyAddressable<GameObject> AreaEffectPrefab;
        public float AreaHealAmount;
        [PrimaryKey] public string Id;
        public bool IsPotionStatusEffect;
    }
}
