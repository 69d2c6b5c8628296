/*
 * Serializable data types for cards: an image layout, a rank asset with a layout sprite and price,
 * and a stat modification entry.
 */
using System;
using UnityEngine;

namespace Items
{
    [Serializable]
    public class CardImage
    {
        public Sprite icon;
        public float rotation;
        public Vector2 offset = Vector2.zero;
        public Vector2 scale = Vector2.one;
    }

    /// <summary>
    /// CreateAssetMenu lets these rank assets be created from the editor's asset menu.
    /// </summary>
    [CreateAssetMenu(fileName = "CardGrade", menuName = "SO/Card/CardGradeSO", order = 1)]
    public class CardRankSO : ScriptableObject
    {
        public Sprite cardLayout;
        public RankType rank;
        public int price;
    }

    [Serializable]
    public class CardStat
    {
        public StatType statType;
        public ValueModifyType valueType;
        public float value;

        /// <summary>
        /// The defaults make CardStat(statType) an additive modifier of 1.
        /// </summary>
        public CardStat(StatType statType, ValueModifyType valueType = ValueModifyType.Add, float value = 1f)
        {
            this.statType = statType;
            this.valueType = valueType;
            this.value = value;
        }
    }
}
