/*
 * When TryBeginClientRoll allows it, each client looks up the stigma piece data at the index the
 * server chose and starts RollRouletteAsync with the given angle, spin count, threshold and
 * display ratio. If the wheel does not use StigmaRoulettePieces, it logs an error instead.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace UI.RouletteUI
{
    public class StigmaRouletteUI : RouletteUI
    {
        [ClientRpc]
        protected override void RpcRollRoulette(uint index, float angle, int spinCount, float angleThreshold, float displayRatio)
        {
            if (!TryBeginClientRoll()) return;

            var stigmaPieces = pieces as StigmaRoulettePieces;
            if (stigmaPieces == null)
            {
                Debug.LogError("StigmaRouletteUI requires StigmaRoulettePieces.");
                return;
            }

            var pieceData = stigmaPieces.stigmaPieceData[index];
            RollRouletteAsync(pieceData, angle, spinCount, angleThreshold, displayRatio).Forget();
        }
    }
}
