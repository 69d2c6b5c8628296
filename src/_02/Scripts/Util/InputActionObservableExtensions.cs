using System;
using R3;
using UnityEngine.InputSystem;

namespace _02.Scripts.Util
{
    /// <summary>
    /// A button action as a stream: one value each time it is pressed, or each time it is released.
    /// </summary>
    public static class InputActionObservableExtensions
    {
        public static Observable<Unit> ButtonDownAsObservable(this InputAction action)
        {
            return Observable.FromEvent<Action<InputAction.CallbackContext>, Unit>(
                next => _ => next(Unit.Default),
                handler => action.performed += handler,
                handler => action.performed -= handler);
        }

        public static Observable<Unit> ButtonUpAsObservable(this InputAction action)
        {
            return Observable.FromEvent<Action<InputAction.CallbackContext>, Unit>(
                next => _ => next(Unit.Default),
                handler => action.canceled += handler,
                handler => action.canceled -= handler);
        }
    }
}
