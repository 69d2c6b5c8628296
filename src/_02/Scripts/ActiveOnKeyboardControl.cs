/*
 * Shows this GameObject only while the active input type is KeyboardAndMouse.
 */
using R3;
using UnityEngine;

namespace _02.Scripts
{
    public class ActiveOnKeyboardControl : MonoBehaviour
    {
        private void Awake()
        {
            InputManager.InputType.Subscribe(UpdateState).AddTo(this);
            // Applies the current input type right away.
            UpdateState(InputManager.InputType.Value);
        }

        private void UpdateState(InputType type)
        {
            gameObject.SetActive(type == InputType.KeyboardAndMouse);
        }
    }
}
