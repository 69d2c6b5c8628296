/*
 * Per-slice roulette settings: weights set in the inspector, plus the ratios, percentages, index
 * and start angle that RoulettePieces.UpdatePieceData fills in.
 */
using System;
using Mirror;
using UnityEngine;

namespace UI.RouletteUI
{
    [Serializable]
    public class RoulettePieceData
    {
        [ReadOnly] public float displayPercent;
        [ReadOnly] public float selectPercent;
        [ReadOnly] public uint index;
        
        public RouletteResult.RouletteResult result;

        /// <summary>
        /// In the inspector the range keeps each weight positive, so totals are not zero and the
        /// ratios stay defined.
        /// </summary>
        [Range(0.01f, 100f)] public float displayWeight;

        [Range(0.01f, 100f)] public float
            angleThresholdWeight;
        [Range(0.01f, 100f)] public float selectWeight;
        public RoulettePiece piece;

        [NonSerialized] public float DisplayRatio;
        [NonSerialized] public float SelectRatio;
        [NonSerialized] public float Angle;
    }
}
