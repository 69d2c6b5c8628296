/*
 * Piece data extended with a stigma type to draw and the drawn stigma id.
 */
using Data.Stigma;
using Mirror;
using R3;
using ZLinq;
using System;
using UnityEngine;

namespace UI.RouletteUI
{
    [Serializable]
    public class StigmaRoulettePieceData : RoulettePieceData
    {
        public StigmaType type;
        public string stigmaId;
    }
}
