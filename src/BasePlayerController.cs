/*
 * Abstract base for the per-type player controllers. PlayerController builds one, calls Update
 * every frame and forwards gizmo drawing and disposal to it. The base only caches references that
 * every type shares.
 */
using System;
using UnityEngine.AI;

public abstract class BasePlayerController : IDisposable
{
    public readonly PlayerController PlayerController;
    public readonly DestinationTracker DestinationTracker;
    public readonly NavMeshObstacle NavMeshObstacle;
    
    public abstract void Update();
    
    protected BasePlayerController(PlayerController playerController)
    {
        PlayerController = playerController;
        // Each controller gets its own tracker, so a type change starts with no destination.
        DestinationTracker = new(playerController.transform);
        NavMeshObstacle = playerController.GetComponent<NavMeshObstacle>();
    }

    public virtual void OnDrawGizmos()
    {
    }

    public virtual void Dispose()
    {
    }
}
