using CyvaVan.Data;
using Data.Weapons;
using UnityEngine;

namespace Data
{
    /// <summary>
    /// What a living entity drops: item ids with their trait ids ("NULL" for none) and weights,
    /// min/max counts (x, y), drop rates, weapon rank and experience.
    /// </summary>
    public class EntityDropTable : ISheetData
    {
        [PrimaryKey] public string Id;
        public string[] DropItems;
        public string[] DropItemTraits;
        public int[] DropRatios;
        public Vector2Int DropItemCount;
        public float ItemDropRate;
        public float ItemSpreadRange;
        public Vector2Int DropWeaponItemCount;
        public ABCRank DropWeaponRank;
        public float WeaponDropRate;
        public int ExpDropCount;
        public ABCRank ExpDropRank;
        public float ExpDropRate;
        public float SpreadRange;
        public float SpreadInterval;
    }
}
