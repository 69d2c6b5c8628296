using System;
using UnityEngine;

/// <summary>
/// Receives animation events and calls back the owner: Init takes the callbacks in order, and the
/// clip's event calls Trigger with the callback's index (Trigger0 and Trigger1 for the first two).
/// </summary>
public class SmartAnimationEvent : MonoBehaviour, IPoolDespawn
{
    private Action[] _actions = Array.Empty<Action>();

    public void Init(params Action[] actions)
    {
        _actions = actions ?? Array.Empty<Action>();
    }

    public void Trigger(int index)
    {
        if (index < 0 || index >= _actions.Length) return;
        _actions[index]?.Invoke();
    }

    public void Trigger0() => Trigger(0);

    public void Trigger1() => Trigger(1);

    public void OnDespawned()
    {
        _actions = Array.Empty<Action>();
    }
}
