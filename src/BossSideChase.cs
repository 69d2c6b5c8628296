/*
 * Exposes the rigidbody mover's current destination as TargetPos, while Update and ChaseUpdate do
 * nothing and Weaved returns true.
 */
using UnityEngine;

public class BossSideChase : BossMove {
    protected bool GoMove;

    public Vector2 TargetPos => RigidBodyMove.destination;

    protected override void Update() {}

    protected virtual void ChaseUpdate() {}

    public override bool Weaved() {
        return true;
    }
}
