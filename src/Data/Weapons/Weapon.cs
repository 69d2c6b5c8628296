using System.Collections.Generic;
using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data.Weapons
{
    /// <summary>
    /// A weapon row: kind, rank, look, effects, sound and its base stats.
    /// </summary>
    public class Weapon : ISheetData
    {
        [PrimaryKey] public string Id;
        public WeaponType Type;
        public WeaponRank Rank;
        public bool IsInGame = true;
        public bool IsTreasure;
        public bool IsLongAttack;
        public LazyResource<Sprite> EquipmentImage;
        public LazyAddressable<AnimatorOverrideController> AnimatorOverrideController;
        public LazyAddressable<GameObject> EffectPrefab;
        public LazyAddressable<GameObject> HitEffect;
        public LazyAddressable<GameObject> CriticalHitEffect;
        public SoundEnum SoundEffect;
        public WeaponStat Stat = new();
    }

    /// <summary>A weapon's base numbers and the stat changes it gives its holder.</summary>
    public class WeaponStat
    {
        public float AttackRange;
        public float AttackArc;
        public float AttackErrorRange;
        public float WeaponValue;
        public int ComboCount = 1;
        public float MinAnimationAngle;
        public float MaxAnimationAngle;
        public Dictionary<StatType, StatCalculate> Stats = new();
    }
}
