/// <summary>
/// Play or pause state. Play is zero and the default.
/// </summary>
public enum PlayState
{
    Play,
    Pause
}
