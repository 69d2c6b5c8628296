/*
 * Every update steers the NPC toward WorldBound.Center at moveSpeed and stops it once it gets
 * near.
 */
using UnityEngine;

public class MoveToCenterAround : NpcMovement
{
    [SerializeField]
    private float moveSpeed = 1f;

    [SerializeField]
    private Vector2 radius = new Vector2(3f, 5f);

    protected override void OnUpdate()
    {
        var targetPosition = WorldBound.Center;
        RigidBodyMove.speed = moveSpeed;
        RigidBodyMove.SetDestination(targetPosition);

        // The stopping distance is rolled again each frame between radius.x and radius.y, which is
        // 3 to 5 by default.
        if (RigidBodyMove.remainingDistance < Random.Range(radius.x, radius.y))
        {
            StopMove();
        }
    }
}
