/// <summary>
/// NPC text styles Normal and Shout. Normal is the zero default.
/// </summary>
public enum NPCTextType
{
    Normal,
    Shout
}
