/*
 * On the server, places the mover 0.3 units behind its target player on the side away from the
 * player returned by SearchTarget.Search, moves there while farther than ChaseRange and allowed to
 * move, and turns it toward that spot through the required FlipByAgent.
 */
using UnityEngine;

namespace Movements {
[RequireComponent(typeof(RigidBodyMove))]
public class TeamKickChase : Movement
{
    private FlipByAgent _flipByAgent;

    protected override void Awake() {
        base.Awake();
        _flipByAgent = GetComponent<FlipByAgent>();
    }

    protected override void OnUpdate() {
        base.OnUpdate();
        
        ChaseUpdate();
    }
    
    protected virtual void ChaseUpdate()
    {
        if(!isServer)
            return;
        
        var player = SearchTarget.TargetEntity;
        if (player == null)
        {
            RigidBodyMove.SetDestination(transform.position);
            MovementAnimation?.OnMoveStateChanged(false);
            return;
        }
        var otherPlayer = SearchTarget.Search(EntityType.Player, false, TargetType.CloseTarget, false);
        // With no second player the direction is (0,0,1), so the offset only changes z and the
        // slot sits at the player's x and y.
        var direction = (otherPlayer == null ? new Vector3(0, 0, 1) : otherPlayer.transform.position - player.transform.position).normalized;
        float distanceToTarget = 0;
        var targetPosition = player.transform.position + direction * -0.3f;
        if (player)
        {
            distanceToTarget = Vector2.Distance(transform.position, targetPosition);
        }
        var canMove = player != null &&distanceToTarget > SearchTarget.ChaseRange && CanMove;
        if (canMove) {
            RigidBodyMove.SetDestination(targetPosition);
        }
        else
        {
            RigidBodyMove.SetDestination(transform.position);
        }

        // Facing follows the slot's x offset even while holding still; an x of 0 counts as right.
        _flipByAgent.WatchAttackDirection((targetPosition - transform.position));
        
        MovementAnimation?.OnMoveStateChanged(canMove);
    }
}
}
