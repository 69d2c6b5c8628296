/// <summary>
/// Player kinds Local, Remote and AI, numbered zero to two.
/// </summary>
public enum PlayerType
{
    Local,
    Remote,
    AI
}
