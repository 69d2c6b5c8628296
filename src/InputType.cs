/// <summary>
/// Two input device kinds. KeyboardAndMouse, ordinal zero, is the default value.
/// </summary>
public enum InputType
{
    KeyboardAndMouse,
    Gamepad
}
