/*
 * Shows this GameObject only while the active input type is Gamepad.
 */
using R3;
using UnityEngine;

namespace _02.Scripts
{
    public class ActiveOnGamepadControl : MonoBehaviour
    {
        private void Awake()
        {
            InputManager.InputType.Subscribe(UpdateState).AddTo(this);
            // Applies the current input type right away.
            UpdateState(InputManager.InputType.Value);
        }

        private void UpdateState(InputType inputType)
        {
            gameObject.SetActive(inputType == InputType.Gamepad);
        }
    }
}
