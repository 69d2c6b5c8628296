using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data.Items
{
    /// <summary>
    /// An exploding item's row: its damage (also the base of its blast range) and its radius
    /// (0 lets the damage decide the range).
    /// </summary>
    public class Explosive : ISheetData
    {
        [PrimaryKey] public string Id;
        public float Damage;
        public float Radius;
    }

    /// <summary>
    /// What an item drops when broken or hit: item ids with their weights (Ratios, same order),
    /// how many (Amount.x to Amount.y) and how far they scatter (Radius).
    /// </summary>
    public class Spawn : ISheetData
    {
        [PrimaryKey] public string Id;
        public string[] Items = { };
        public int[] Ratios = { };
        public Vector2 Amount;
        public float Radius;
    }

    /// <summary>The effect and sound an item plays when it breaks.</summary>
    public class Break : ISheetData
    {
        [PrimaryKey] public string Id;
        public LazyResource<GameObject> EffectPrefab;
        public Color EffectColor = Color.white;
        public float EffectScale = 1;
        public SoundEnum Sound = SoundEnum.None;
    }

    /// <summary>The effect and sound an item plays when it is hit. With IsDelay, it reacts to hits
    /// at most once per TickDelay seconds.</summary>
    public class Hit : ISheetData
    {
        [PrimaryKey] public string Id;
        public LazyResource<GameObject> EffectPrefab;
        public Color EffectColor = Color.white;
        public SoundEnum Sound = SoundEnum.None;
        public bool IsDelay;
        public float TickDelay;
    }
}
