/*
 * Applies a roulette result from a piece: stigma pieces request their own apply, other pieces call
 * CmdApply only with an active network client, and RpcApply always follows.
 */
using Mirror;
using UI.RouletteUI;
using UI.RouletteUI.RouletteResult;
using UnityEngine;

public class RouletteRandomStigma : RouletteResult
{
    public override void ApplyFromPiece(RoulettePiece piece)
    {
        switch (piece)
        {
            case StigmaRoulettePiece stigmaPiece:
                stigmaPiece.RequestApply();
                break;
            case var _ when NetworkClient.active:
                CmdApply();
                break;
        }


        RpcApply();
    }
}
