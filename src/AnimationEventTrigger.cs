/*
 * Runs the one callback given to Init whenever Action is called.
 */
using System;
using UnityEngine;

public class AnimationEventTrigger : MonoBehaviour, IPoolable
{
    public void OnSpawned()
    {
    }

    public void OnDespawned()
    {
        // Dropped on despawn so a callback from an earlier use cannot run.
        OnAction = null;
    }

    private event Action OnAction;

    public void Action()
    {
        OnAction?.Invoke();
    }

    public void Init(Action onAction)
    {
        OnAction = onAction;
    }
}
