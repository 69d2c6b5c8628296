/*
 * Watches the gamepad, keyboard and mouse each frame and switches InputManager.InputType to
 * whichever family produced fresh input. Each change clears or keeps UI selection, sets cursor
 * visibility and rebuilds the key caches. Because the subscription emits the current value
 * immediately, Awake also triggers one rebuild at startup.
 */
using System;
using R3;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

[SingletonLifeTime(LifeTime.Application)]
public class InputManagerComponent : MonoSingleton<InputManagerComponent>
{
    protected override void Awake()
    {
        base.Awake();
        
        // Set before subscribing, so the immediate emission is KeyboardAndMouse.
        InputManager.InputType.Value = InputType.KeyboardAndMouse;
        InputManager.InputType.Subscribe(OnInputTypeChangedHandler);
    }

    private void OnInputTypeChangedHandler(InputType type)
    {
        switch (type)
        {
        case InputType.KeyboardAndMouse:
            // Clears the highlighted UI element when leaving gamepad mode; the null-conditional
            // covers scenes without an EventSystem.
            EventSystem.current?.SetSelectedGameObject(null);
            MonoSingleton<CursorManager>.Instance.IsCursorVisible = true;

            break;
        case InputType.Gamepad:
            MonoSingleton<CursorManager>.Instance.IsCursorVisible = false;

            break;
        default:
            // Any other enum value stops the handler before the cache rebuild.
            throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }

        InputManager.CacheControls();

        Debug.Log($"[InputManager] InputType Changed : {type}");
    }

    private void Update()
    {
        var gamepad = InputSystem.GetDevice<Gamepad>();
        var keyboard = InputSystem.GetDevice<Keyboard>();
        var mouse = InputSystem.GetDevice<Mouse>();

        var isGamepadInput = false;
        
        // Only the device returned by GetDevice is inspected, and only in frames where its state
        // changed.
        if (gamepad is { wasUpdatedThisFrame: true })
        {
            foreach (var control in gamepad.allControls)
            {
                if (control is ButtonControl { wasPressedThisFrame: true })
                {
                    isGamepadInput = true;
                    break;
                }
            }

            if (!isGamepadInput)
            {
                // A stick held past 0.2 on either axis counts every frame, while smaller drift is
                // ignored; example: x = 0.15, y = 0.25 counts.
                if (Mathf.Abs(gamepad.leftStick.x.ReadValue()) > 0.2f ||
                    Mathf.Abs(gamepad.leftStick.y.ReadValue()) > 0.2f ||
                    Mathf.Abs(gamepad.rightStick.x.ReadValue()) > 0.2f ||
                    Mathf.Abs(gamepad.rightStick.y.ReadValue()) > 0.2f)
                {
                    isGamepadInput = true;
                }
            }
        }
        
        var isKeyboardInput = false;
        
        if (keyboard is { wasUpdatedThisFrame: true })
        {
            foreach (var control in keyboard.allControls)
            {
                if (control is ButtonControl { wasPressedThisFrame: true })
                {
                    isKeyboardInput = true;
                    break;
                }
            }
        }

        var isMouseInput = false;
        
        // Only button presses count; mouse movement and scrolling never switch the mode.
        if (mouse is { wasUpdatedThisFrame: true })
        {
            if (mouse.leftButton.wasPressedThisFrame ||
                mouse.rightButton.wasPressedThisFrame ||
                mouse.middleButton.wasPressedThisFrame ||
                mouse.forwardButton.wasPressedThisFrame ||
                mouse.backButton.wasPressedThisFrame)
            {
                isMouseInput = true;
            }
        }

        // Gamepad input wins when both families act in the same frame; the return skips the
        // keyboard check.
        if (isGamepadInput && InputManager.InputType.Value != InputType.Gamepad)
        {
            InputManager.InputType.Value = InputType.Gamepad;
            
            return;
        }

        if ((isKeyboardInput || isMouseInput) && InputManager.InputType.Value != InputType.KeyboardAndMouse)
        {
            InputManager.InputType.Value = InputType.KeyboardAndMouse;
        }
    }
}
