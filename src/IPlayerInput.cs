using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

/// <summary>A component of the player that takes the input of its actions.</summary>
public interface IPlayerInput
{
    void OnInput(InputAction.CallbackContext context);
}

/// <summary>Holds input receivers by their type, so a callback reaches the one that handles it.</summary>
public class InputReader<T> where T : class
{
    private readonly Dictionary<Type, T> _inputs = new();

    public void AddInput(T input) => _inputs[input.GetType()] = input;

    public TInput GetInput<TInput>() where TInput : class, T =>
        _inputs.TryGetValue(typeof(TInput), out var input) ? (TInput)input : null;
}
