/*
 * Replaces the animator response with spring forces: hits push by twice the attack direction and
 * explosions by a push of 5 along the blast direction, both sent to every client, while bounces
 * are ignored.
 */
using DirectionType;
using Mirror;
using UnityEngine;

public class BossSpringAnimation : BossPieceAnimation
{
    private SpringCollector _springCollector;

    protected override void Awake()
    {
        base.Awake();
        _springCollector = GetComponentInChildren<SpringCollector>();
    }

    public override void OnHit(AttackEvent attackEvent)
    {
        RpcAddForceAll(attackEvent.direction * 2f, attackEvent.position);
    }

    public override void OnExplosion(Vector3 position, Vector3 direction)
    {
        RpcAddForceAll(direction.normalized * 5f, position);
    }

    /// <summary>
    /// Does nothing when no SpringCollector child exists.
    /// </summary>
    [ClientRpc]
    private void RpcAddForceAll(Vector3 force, Vector3 position)
    {
        _springCollector?.AddForceAll(force, position);
    }

    public override void OnBounceBottom()
    {
    }

    public override void OnBounceWall()
    {
    }
}
