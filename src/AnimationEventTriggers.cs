/*
 * Runs the callback at a given index from the array that Init stored.
 */
using System;
using UnityEngine;

public class AnimationEventTriggers : MonoBehaviour
{
    private Action[] _onActions;

    public void Init(params Action[] onActions)
    {
        _onActions = onActions;
    }

    public void TriggerActions(int index)
    {
        // Does nothing before Init or for an out-of-range index, and null slots are skipped.
        if (_onActions == null || index < 0 || index >= _onActions.Length)
            return;

        _onActions[index]?.Invoke();
    }
}
