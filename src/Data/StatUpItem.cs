/*
 * Holds the stat-up item data record and extension helpers that convert between int and ABCRank,
 * treating rank values as powers of two.
 */
using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data
{
    public class StatUpItem : ISheetData
    {
        [PrimaryKey] public string Id;

        public ABCRank Level;
        public StatType StatType;
        public float IncreaseAmount;
        
        public Color ItemColor;
        public LazyAddressable<GameObject> EatEffect;
        public LazyAddressable<GameObject> StatEffect;
        public Color StatEffectColor;
        public string DescTrait;
    }

    public static class RankExtension
    {
        /// <summary>
        /// Returns log2 of the rank's integer value, truncated toward zero: a rank value of 4 gives
        /// 2, and a non-power-of-two value of 6 also gives 2.
        /// </summary>
        public static int GetValue(this ABCRank rank)
        {
            return (int)Mathf.Log((int)rank, 2);
        }

        /// <summary>
        /// Inverse of GetValue for power-of-two ranks: an input of 2 gives 1 &lt;&lt; 2 = 4.
        /// </summary>
        public static ABCRank GetRank(this int value)
        {
            return (ABCRank)(1 << value);
        }
    }
}
