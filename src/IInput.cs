/*
 * Handler for one Input System action callback, receiving its CallbackContext.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public interface IInput
{
    void OnInput(InputAction.CallbackContext context);
}
