/*
 * Passes an animation-driven Action call to the single handler set by Init, but only while the
 * Mirror server is active; Init replaces any earlier handler, and despawning clears it.
 */
using System;
using Mirror;
using UnityEngine;

public class ItemAnimationTrigger : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    private event Action OnAction;
    
    public void Action()
    {
        if (!NetworkServer.active)
        {
            return;
        }
        
        OnAction?.Invoke();
    }
    
    public void Init(Action onAction)
    {
        OnAction = onAction;
    }

    public void OnDespawned()
    {
        OnAction = null;
    }

    public void OnSpawned()
    {
        
    }
}
