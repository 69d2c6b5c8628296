/*
 * Ignores MoveToTarget while BossBase.PauseBoss is set; otherwise passes the call to the
 * BossNotMove base.
 */
using DG.Tweening;
using UnityEngine;

public class StumbleMove : BossNotMove
{
    public override void MoveToTarget(Vector2 pos, float time, Ease ease = Ease.Linear)
    {
        if (BossBase.PauseBoss)
            return;

        base.MoveToTarget(pos, time, ease);
    }

    public override bool Weaved()
    {
        return true;
    }
}
