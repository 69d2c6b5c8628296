/*
 * Keeps the hit animations of BossPiece but never moves: Update is empty, and hits below height 5
 * only play animations.
 */
using DirectionType;
using Mirror;
using UnityEngine;

public class FixedBossPiece : BossPiece
{
    protected override void Update()
    {
    }

    protected override void OnServerDamageTaken(AttackEvent attackEvent)
    {
        if (CurrentHeight > 5)
        {
            return;
        }

        foreach (var pieceAnimation in PieceAnimations)
        {
            pieceAnimation.OnHit(attackEvent);
        }
    }
}
