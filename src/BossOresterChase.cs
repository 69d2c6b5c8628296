/*
 * Runs the inherited chase update only while the boss is in phase 1.
 */
using UnityEngine;

public class BossOresterChase : BossChase
{
    protected override void ChaseUpdate()
    {
        if(BossBase.CurrentPhase == 1)
            base.ChaseUpdate();
    }
}
