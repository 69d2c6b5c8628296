/*
 * Turns the UI move-left and move-right actions into stepping through a fixed button array,
 * wrapping at both ends and calling OnSubmit on the newly chosen button. Handlers are attached in
 * Awake and detached in OnDestroy.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Steam.UI
{
	public class LeaderboardGamepadInput : MonoBehaviour
	{
		[SerializeField] private UISelectableFlat[] buttons = Array.Empty<UISelectableFlat>();
		
		private int _currentIndex;

		private void Awake()
		{
			Controls.Instance.UI.MoveLeft.performed += OnMoveLeft;
			Controls.Instance.UI.MoveRight.performed += OnMoveRight;
		}

		private void OnDestroy()
		{
			Controls.Instance.UI.MoveLeft.performed -= OnMoveLeft;
			Controls.Instance.UI.MoveRight.performed -= OnMoveRight;
		}

		private void OnMoveLeft(InputAction.CallbackContext context)
		{
			// Stepping left from 0 wraps to the last button; with 3 buttons, index 0 becomes 2.
			_currentIndex--;
			if (_currentIndex < 0)
			{
				_currentIndex = buttons.Length - 1;
			}
			buttons[_currentIndex].OnSubmit();
		}

		private void OnMoveRight(InputAction.CallbackContext context)
		{
			// Modulo wraps past the end; with 3 buttons, index 2 becomes 0.
			_currentIndex = (_currentIndex + 1) % buttons.Length;
			buttons[_currentIndex].OnSubmit();
		}
	}
}
