using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// An IManagedUI for a UI that hands its behaviour in as callbacks. With no OnCloseRequest handler
/// a close request is granted.
/// </summary>
public class ManagedUIWithCallback : IManagedUI
{
    public event Action OnHide;
    public event Func<bool> OnCloseRequest;
    public event Action OnOutOfFocus;

    public ManagedUIWithCallback(Transform transform)
    {
        Transform = transform;
    }

    public Transform Transform { get; }

    public UniTask Hide()
    {
        OnHide?.Invoke();
        return UniTask.CompletedTask;
    }

    public bool OnCloseRequested() => OnCloseRequest?.Invoke() ?? true;

    public void MoveToFront() => Transform.SetAsLastSibling();

    public void OutOfFocus() => OnOutOfFocus?.Invoke();
}
